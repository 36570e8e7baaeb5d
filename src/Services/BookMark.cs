/*
 * Stores a reading position as a fraction plus a page number.
 */
using System.Text.Json;

namespace NiceExplorer.Services;

public sealed class BookMark
{
	public double Fraction { get; set; }     // 0..1
	public int Page { get; set; }            // PDF
}
