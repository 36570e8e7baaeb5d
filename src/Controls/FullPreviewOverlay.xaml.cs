/*
 * Declares the per-instance state of a partial WPF UserControl, with fields grouped by prefix (ai,
 * balloon, table/csv, ebook, erase, html, crop, pe, spread, raw, sub, vid and others), plus static
 * regexes, constants and three user32 imports. Most of the logic here is in HtmlInitScript,
 * JavaScript for a WebView2 page. After DOMContentLoaded it turns placeholder tokens into chips,
 * adds temporary outline styles marked data-nx-tmp, and switches the document to designMode. It
 * then posts 'dirty' or a JSON 'ctx' description of the selection through
 * chrome.webview.postMessage. Its window functions nxApply, nxText, nxHover, nxPick and nxGoto
 * edit, highlight, select or search the DOM, and the first four rely on element references that
 * nxReport last stored.
 */
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NiceExplorer.Models;
using NiceExplorer.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using WpfImage = System.Windows.Controls.Image;
using Path = System.Windows.Shapes.Path;
using WpfPixelFormats = System.Windows.Media.PixelFormats;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfBrushes = System.Windows.Media.Brushes;
using NiceExplorer;

namespace NiceExplorer.Controls;

public partial class FullPreviewOverlay : UserControl
{
    private string aiPath;
    private DateTime aiStamp;
    private long aiSize;
    /// <summary>
    /// aiWatch, aiJson and aiFlash are separate DispatcherTimers; each raises Tick on the
    /// dispatcher thread that created it, so their handlers can touch controls without marshalling.
    /// </summary>
    private DispatcherTimer aiWatch;
    private DispatcherTimer aiJson;
    private DispatcherTimer aiFlash;
    private bool aiJsonPending;
    private bool aiAsking;
    private object aiLastChange;
    private WebView2 animView;
    /// <summary>
    /// Static, so a single CoreWebView2Environment reference is shared by every instance of the
    /// control rather than held once per overlay.
    /// </summary>
    private static CoreWebView2Environment animEnv;
    private bool bgBusy;
    private BalloonLayer balloonLayer;
    private List<BalloonStyle> balloonStyles;
    private const string NewStyleItem = "Nuovo stile...";
    private bool balloonMode;
    private bool balloonDragging;
    private bool balloonSync;
    private BalloonDrag balloonDrag;
    private System.Windows.Point balloonGrab;
    private System.Windows.Point balloonOrigCenter;
    private System.Windows.Point balloonOrigTip;
    private Window balloonWin;
    private bool gripDragging;
    private double gripStartY;
    private double gripStartTop;
    private const double BarTopPos = 56;
    private const double BarBottomGap = 20;
    private DispatcherTimer balloonSaveTimer;
    /// <summary>
    /// Nullable tuple: null means no style has been stored, so HasValue must be checked before
    /// reading Font, Fg or Opacity.
    /// </summary>
    private (string Font, string Fg, double Opacity)? lastBalloonStyle;
    /// <summary>
    /// A Markdown-style heading line: up to three leading whitespace characters, one to six hashes,
    /// then whitespace. "### Intro" matches; "#Intro" and a line starting with seven hashes do not.
    /// Group 1 holds the hashes (the level), group 2 the rest of the line (the title).
    /// </summary>
    private static readonly Regex HeadingRx = new(@"^\s{0,3}(#{1,6})\s(.*)");
    private DispatcherTimer chapterTimer;
    /// <summary>
    /// 20L * 1024 * 1024 = 20,971,520 bytes (20 MiB); the L suffix makes the product a long
    /// constant, comparable with long values such as FileInfo.Length without a cast.
    /// </summary>
    private const long MaxEditableCsvBytes = 20L * 1024 * 1024;
    private DataTable csvTable;
    private string tablePath;
    private bool tableEditable;
    private bool tableDirty;
    private bool loadingTable;
    private DataGridColumn colAnchor;
    private bool colDragging;
    private string highlightQuery;
    private bool hitStyleSet;
    private bool denoiseBusy;
    private string ebookPath;
    private bool ebookRestoring;
    private DispatcherTimer restoreTimer;
    private TextRange ebookHit;
    private bool eraseMode;
    private bool eraseDragging;
    private bool eraseBusy;
    private bool hasErase;
    private System.Windows.Point eraseStart;
    private Rect eraseRectHost;
    private GifController gifCtl;
    private WrapPanel hClassChips;
    /// <summary>
    /// Matches a whole string of exactly three digits starting with 2 or 3, that is 200 through
    /// 399: "204" and "301" match, while "404", "20" and "2000" do not, because ^ and $ anchor both
    /// ends.
    /// </summary>
    private static readonly Regex ServerCode = new(@"^(2\d{2}|3\d{2})$");
    /// <summary>
    /// Accepts one CSS-style class token: an optional single leading hyphen, then a letter or
    /// underscore, then any mix of word characters and hyphens. "nx-box", "_a1" and "-x" pass;
    /// "2col", "--x" and "a b" fail, because the digit or second hyphen lands on [A-Za-z_] and a
    /// space is outside [\w-]. In .NET, \w also admits non-ASCII letters and digits.
    /// </summary>
    private static readonly Regex ValidClass = new(@"^-?[A-Za-z_][\w-]*$");
    private WebView2 htmlView;
    private bool htmlMode;
    private bool htmlTouched;
    private bool htmlLike;
    private bool htmlFragment;
    private bool htmlAllowNav;
    private bool htmlWired;
    /// <summary>
    /// Completes when code calls SetResult on it, and anything awaiting htmlLoaded.Task resumes
    /// then; a completed source cannot be reset, so each new wait needs a fresh one.
    /// </summary>
    private TaskCompletionSource<bool> htmlLoaded;
    private static readonly string[] HtmlExts = { ".html", ".htm", ".xhtml", ".svg", ".mht", ".mhtml" };
    /// <summary>
    /// Case-insensitive test for an opening tag of common HTML elements or a doctype: "&lt;DIV
    /// class=x&gt;" and "&lt; p&gt;" match, but "&lt;/div&gt;" alone does not, because the slash is
    /// not whitespace. The \b after the name blocks prefixes, so "&lt;pre&gt;" is not taken as p
    /// and "&lt;abbr&gt;" is not taken as a. The pattern is unanchored, so one hit anywhere in the
    /// text is enough.
    /// </summary>
    private static readonly Regex HtmlSniff = new(
        @"<\s*(html|head|body|title|div|span|p|h[1-6]|table|ul|ol|li|br|img|a|meta|script|style|!doctype)\b",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// The script hard-codes these same characters in its /⟦nx(\d+)⟧/ patterns, so changing them
    /// here alone means the page no longer recognises tokens. A comment node whose whole text is
    /// ⟦nx3⟧, or that substring inside a text node, becomes a non-editable span labelled lab[3]
    /// from the nx-labels meta tag, or 'codice' when no label exists. Text or comments directly
    /// under TABLE, TR, SCRIPT, STYLE, SELECT and similar parents are left alone.
    /// </summary>
    private const string TokOpen = "⟦nx", TokClose = "⟧";
    /// <summary>
    /// nxReport climbs from the selection to the nearest P, H1-H6, LI, BLOCKQUOTE or PRE (blk) and
    /// to the nearest DIV, TD, BODY or similar (box). It stores these, with the image and link, in
    /// window globals, tags every ancestor with nxh classes for the dashed outlines, and posts
    /// their properties. nxApply edits whichever global t names, then calls nxDirty and nxReport.
    /// norm adds px to bare numbers for NUM properties: margin "8 4" becomes "8px 4px"; line-height
    /// "1.5" stays unitless but "20" becomes "20px".
    /// </summary>
    private const string HtmlInitScript = @"
window.nxDirty=function(){try{chrome.webview.postMessage('dirty');}catch(e){}};
(function(){
 var COL={div:'#2f7bff',table:'#e53935',tr:'#d81b60',td:'#ff7043',p:'#2e9d4f',span:'#fb8c00',h:'#8e24aa',list:'#00897b',a:'#00acc1',fmt:'#6d4c41',form:'#9e9d24',sect:'#3949ab',ctl:'#5e35b1',quote:'#546e7a',other:'#757575'};
 window.NXCOL=COL;
 function tkey(n){n=n.toLowerCase();if(n=='div')return 'div';if(/^(table|thead|tbody|tfoot)$/.test(n))return 'table';if(n=='tr')return 'tr';if(n=='td'||n=='th')return 'td';if(n=='p')return 'p';if(n=='span')return 'span';if(/^h[1-6]$/.test(n))return 'h';if(/^(ul|ol|li|dl|dt|dd)$/.test(n))return 'list';if(n=='a')return 'a';if(/^(strong|b|em|i|u|small|mark|sup|sub|code)$/.test(n))return 'fmt';if(/^(form|label|fieldset)$/.test(n))return 'form';if(/^(section|article|header|footer|main|nav|aside)$/.test(n))return 'sect';if(/^(button|input|select|textarea)$/.test(n))return 'ctl';if(/^(blockquote|pre)$/.test(n))return 'quote';return 'other';}
 var NUM={'height':1,'width':1,'max-width':1,'min-height':1,'font-size':1,'line-height':1,'margin':1,'padding':1,'border-radius':1,'gap':1};
 function norm(p,v){v=(v||'').trim();if(!v)return '';
  if(!NUM[p])return v;
  if(p=='line-height'&&/^[\d.]+$/.test(v))return parseFloat(v)>=5?v+'px':v;
  return v.replace(/(^|\s)(-?\d+(\.\d+)?)(?=\s|$)/g,'$1$2px');}
 function hex(c){var m=(c||'').match(/[\d.]+/g);if(!m||m.length<3)return '';if(m.length>3&&parseFloat(m[3])==0)return '';return '#'+m.slice(0,3).map(function(x){return ('0'+Math.round(+x).toString(16)).slice(-2);}).join('');}
 window.nxReport=function(){
  try{
   var s=getSelection(),n=s.anchorNode,img=null,selEl=null;
   if(s.rangeCount){var r=s.getRangeAt(0);if(r.startContainer==r.endContainer&&r.startContainer.nodeType==1&&r.endOffset-r.startOffset==1){var c=r.startContainer.childNodes[r.startOffset];if(c&&c.nodeName=='IMG')img=c;else if(c&&c.nodeType==1)selEl=c;}}
   window.nxImg=img;
   var old=document.querySelectorAll('img.nxsel');for(var oi=0;oi<old.length;oi++)old[oi].classList.remove('nxsel');if(img)img.classList.add('nxsel');
   var el=img||selEl||(n&&n.nodeType==3?n.parentNode:n),blk=null,box=null,e=el;
   while(e&&e!=document.documentElement){
    if(!blk&&!img&&/^(P|H[1-6]|LI|BLOCKQUOTE|PRE)$/.test(e.nodeName))blk=e;
    if(!box&&e!=img&&/^(DIV|SECTION|ARTICLE|HEADER|FOOTER|MAIN|NAV|ASIDE|FORM|TD|TH|BODY)$/.test(e.nodeName))box=e;
    e=e.parentNode;}
   window.nxBlk=blk;window.nxBox=box;
   var out={t:'ctx',img:null,blk:null,box:null};
   if(img){var a=img.closest('a'),st=img.style;
    out.img={tag:'img',src:img.getAttribute('src')||'',alt:img.getAttribute('alt')||'',href:a?(a.getAttribute('href')||''):'',width:st.width||img.getAttribute('width')||'',height:st.height||img.getAttribute('height')||'',info:img.naturalWidth+' x '+img.naturalHeight+' px (mostrata '+img.width+' x '+img.height+')','border-radius':st.borderRadius||'',imgalign:''};}
   if(blk){var cs=getComputedStyle(blk),st2=blk.style;
    out.blk={tag:blk.nodeName.toLowerCase(),'font-family':(st2.fontFamily||cs.fontFamily).split(',')[0].replace(/[\x22\x27]/g,'').trim(),'font-size':String(Math.round(parseFloat(cs.fontSize))),'line-height':st2.lineHeight||cs.lineHeight,color:hex(cs.color),margin:st2.margin||cs.margin,padding:st2.padding||cs.padding};}
   if(box){var cb=getComputedStyle(box),sb=box.style;
    out.box={tag:box.nodeName.toLowerCase(),padding:sb.padding||cb.padding,margin:sb.margin||cb.margin,'max-width':sb.maxWidth||(cb.maxWidth=='none'?'':cb.maxWidth),'background-color':sb.backgroundColor?hex(cb.backgroundColor):'','border-radius':sb.borderRadius||''};}
   var la=(!img&&el&&el.closest)?el.closest('a'):null;window.nxLnk=la;
   if(la)out.lnk={tag:'a',href:la.getAttribute('href')||'',target:la.getAttribute('target')||'',title:la.getAttribute('title')||''};
   var path=[],pe=el;while(pe&&pe.nodeType==1){path.unshift(pe);pe=pe.parentNode;}
   var hl=document.querySelectorAll('[class*=nxh]');for(var hi=0;hi<hl.length;hi++){var hc=hl[hi].getAttribute('class').split(/\s+/).filter(function(x){return x&&x.indexOf('nxh')!=0;});if(hc.length)hl[hi].setAttribute('class',hc.join(' '));else hl[hi].removeAttribute('class');}
   for(var pi=0;pi<path.length;pi++){var pn=path[pi];if(pn==document.documentElement||pn==document.body||pn.nodeName=='IMG')continue;pn.classList.add('nxh','nxh-'+tkey(pn.nodeName));if(pi==path.length-1)pn.classList.add('nxh-cur');}
   window.nxPath=path;out.path=path.map(function(x){return x.nodeName.toLowerCase();});
   window.nxCur=el;
   out.pathInfo=path.map(function(x){var c=(x.getAttribute('class')||'').split(/\s+/).filter(function(t){return t&&!/^nx(h|sel)/.test(t);}).join(' ');return {id:x.id||'',cls:c,style:x.getAttribute('style')||''};});
   if(el&&el.nodeType==1){var ci=out.pathInfo[out.pathInfo.length-1];out.cur={tag:el.nodeName.toLowerCase(),'class':ci.cls,style:ci.style};}
   chrome.webview.postMessage(JSON.stringify(out));
  }catch(ex){}
 };
 window.nxApply=function(t,p,v){
  var el=t=='img'?window.nxImg:t=='blk'?window.nxBlk:t=='cur'?window.nxCur:t=='lnk'?window.nxLnk:window.nxBox;if(!el)return;
  if(p=='class'){var keep=[].slice.call(el.classList).filter(function(x){return /^nx(h|sel)/.test(x);});
   el.setAttribute('class',keep.concat((v||'').split(/\s+/).filter(Boolean)).join(' '));if(!el.getAttribute('class'))el.removeAttribute('class');}
  else if(p=='style'){if((v||'').trim())el.setAttribute('style',v);else el.removeAttribute('style');}
  else if(t=='lnk'&&(p=='href'||p=='target'||p=='title')){if(v)el.setAttribute(p,v);else el.removeAttribute(p);}
  else if(p=='src'||p=='alt'){if(v)el.setAttribute(p,v);else if(p=='alt')el.setAttribute('alt','');}
  else if(p=='href'){var a=el.closest('a');
   if(v){if(a)a.setAttribute('href',v);else{a=document.createElement('a');a.setAttribute('href',v);el.parentNode.insertBefore(a,el);a.appendChild(el);}}
   else if(a){while(a.firstChild)a.parentNode.insertBefore(a.firstChild,a);a.remove();}}
  else if(p=='imgalign'){var s=el.style;s.float='';s.display='';s.margin='';
   if(v=='left'){s.float='left';s.marginRight='16px';}else if(v=='right'){s.float='right';s.marginLeft='16px';}else if(v=='center'){s.display='block';s.marginLeft='auto';s.marginRight='auto';}}
  else if(p=='center-content'){var x=el.style;x.display='flex';x.flexDirection='column';x.justifyContent='center';x.alignItems='center';x.textAlign='center';if(!x.minHeight)x.minHeight='100vh';}
  else if(p=='center-block'){var y=el.style;y.marginLeft='auto';y.marginRight='auto';if(!y.maxWidth&&!y.width)y.maxWidth='960px';}
  else{var nv=norm(p,v);if(nv)el.style.setProperty(p,nv);else el.style.removeProperty(p);
   if(t=='img'&&p=='width'){el.removeAttribute('width');if(nv)el.style.height='auto';}}
  window.nxDirty();window.nxReport();
 };
 window.nxHover=function(i){var o=document.querySelectorAll('.nxhov');for(var k=0;k<o.length;k++){o[k].classList.remove('nxhov');if(!o[k].getAttribute('class'))o[k].removeAttribute('class');}
  var el=window.nxPath&&i>=0?window.nxPath[i]:null;if(el&&el!=document.documentElement)el.classList.add('nxhov');};
 window.nxPick=function(i){var el=window.nxPath&&window.nxPath[i];if(!el)return;var s=getSelection(),r=document.createRange(),whole=false;
  if(s.rangeCount){var t=document.createRange();t.selectNode(el);var c=s.getRangeAt(0);whole=c.compareBoundaryPoints(Range.START_TO_START,t)==0&&c.compareBoundaryPoints(Range.END_TO_END,t)==0;}
  if(el==document.body||el==document.documentElement||whole&&el.nodeName!='IMG'&&el.nodeName!='BR')r.selectNodeContents(el);else r.selectNode(el);
  s.removeAllRanges();s.addRange(r);if(el.scrollIntoView)el.scrollIntoView({block:'nearest'});};
 window.nxText=function(p,v,useSel){
  var s=getSelection();
  if(useSel&&s.rangeCount&&!s.isCollapsed&&!window.nxImg&&v){var d=document.createElement('div');d.appendChild(s.getRangeAt(0).cloneContents());var sp=document.createElement('span');sp.style.setProperty(p,norm(p,v));sp.innerHTML=d.innerHTML;document.execCommand('insertHTML',false,sp.outerHTML);}
  else window.nxApply('blk',p,v);
 };
})();
document.addEventListener('DOMContentLoaded',function(){
 try{
  var lab=[];var m=document.querySelector('meta[name=nx-labels]');if(m){try{lab=JSON.parse(m.getAttribute('content'));}catch(e){}}
  var st=document.createElement('style');st.setAttribute('data-nx-tmp','1');
  st.textContent='.nxchip{display:inline-block;background:#e6e9ef;color:#445;border:1px solid #aab;border-radius:4px;padding:0 6px;margin:0 2px;font:11px Consolas,monospace;user-select:none;cursor:default;vertical-align:baseline;font-weight:normal;font-style:normal;text-decoration:none;text-align:left}';
  document.head.appendChild(st);
  var st2=document.createElement('style');st2.setAttribute('data-nx-tmp','1');var css='.nxhov{outline:3px solid #ff2d95 !important;outline-offset:-2px;background-color:rgba(255,45,149,.14) !important}img{cursor:pointer !important}img.nxsel{outline:2px solid #3a86ff;outline-offset:1px}';
  var NC=window.NXCOL||{};for(var ck in NC)css+='.nxh-'+ck+'{outline:1px dashed '+NC[ck]+' !important;outline-offset:-1px}.nxh-cur.nxh-'+ck+'{outline:2px solid '+NC[ck]+' !important}';
  st2.textContent=css;document.head.appendChild(st2);
  function mk(i){var s=document.createElement('span');s.className='nxchip';s.setAttribute('contenteditable','false');s.setAttribute('data-nx',i);s.textContent=lab[i]||'codice';return s;}
  var skip={TEXTAREA:1,OPTION:1,STYLE:1,TITLE:1,TABLE:1,TBODY:1,THEAD:1,TFOOT:1,TR:1,SELECT:1,SCRIPT:1,COLGROUP:1};
  var w=document.createTreeWalker(document.body,NodeFilter.SHOW_TEXT|NodeFilter.SHOW_COMMENT),list=[];
  while(w.nextNode())list.push(w.currentNode);
  list.forEach(function(n){
   var p=n.parentNode;if(!p||skip[p.nodeName])return;
   if(n.nodeType==8){var mm=/^⟦nx(\d+)⟧$/.exec(n.data);if(mm)p.replaceChild(mk(mm[1]),n);}
   else if(/⟦nx\d+⟧/.test(n.data)){
    var parts=n.data.split(/(⟦nx\d+⟧)/),f=document.createDocumentFragment();
    parts.forEach(function(t){var x=/^⟦nx(\d+)⟧$/.exec(t);if(x)f.appendChild(mk(x[1]));else if(t)f.appendChild(document.createTextNode(t));});
    p.replaceChild(f,n);
   }
  });
  document.designMode='on';
  document.addEventListener('input',function(){window.nxDirty();});
  var tm=0;function later(){clearTimeout(tm);tm=setTimeout(window.nxReport,60);}
  document.addEventListener('selectionchange',later);document.addEventListener('click',later);document.addEventListener('keyup',later);
  later();
  window.nxGoto=function(t,n,sel,tail,ts){var s=getSelection();s.removeAllRanges();s.collapse(document.body,0);var ok=false;
   for(var i=0;i<=n;i++){ok=window.find(t,true,false,false,false,false,false);if(!ok)break;}
   if(!ok){s.removeAllRanges();s.collapse(document.body,0);ok=window.find(t,true,false,false,false,false,false);}
   if(ok&&s.rangeCount){var r1=s.getRangeAt(0).cloneRange();
    if(sel&&tail){var c0=r1.cloneRange();c0.collapse(true);s.removeAllRanges();s.addRange(c0);var ok2=false;for(var j=0;j<=ts;j++){ok2=window.find(tail,true,false,false,false,false,false);if(!ok2)break;}
     if(ok2&&s.rangeCount){var r2=s.getRangeAt(0);r1.setEnd(r2.endContainer,r2.endOffset);}
     s.removeAllRanges();s.addRange(r1);}
    var e=r1.startContainer.nodeType==1?r1.startContainer:r1.startContainer.parentElement;if(e&&e.scrollIntoView)e.scrollIntoView({block:'center'});
    if(!sel)s.collapseToStart();}};
  document.addEventListener('click',function(ev){var t=ev.target;if(t&&t.nodeName=='IMG'){var s=getSelection(),r=document.createRange();r.selectNode(t);s.removeAllRanges();s.addRange(r);}},true);
  document.addEventListener('mousedown',function(ev){var t=ev.target;if(t&&t.nodeName=='IMG'){ev.preventDefault();var s=getSelection(),r=document.createRange();r.selectNode(t);s.removeAllRanges();s.addRange(r);later();}},true);
 }catch(e){}
});";
    /// <summary>
    /// Inline CSS declarations, with no selector or braces, for a white card: 20px padding, 12px
    /// corner radius and a soft 12px-blur shadow; box-sizing:border-box keeps the padding inside
    /// any width set alongside, so a 960px card stays 960px wide.
    /// </summary>
    private const string Card = "padding:20px;border-radius:12px;background:#fff;box-shadow:0 2px 12px rgba(0,0,0,.12);box-sizing:border-box";
    private StackPanel hSecCur, hSecLnk, hSecImg, hSecText, hSecBox;
    private TextBlock hTitleCur, hTitleLnk, hTitleImg, hTitleText, hTitleBox, hHint;
    private bool hFilling;
    /// <summary>
    /// Each pair is a CSS font-family value with a generic fallback and a short display label.
    /// nxReport in the script reports only the first family of a block's font-family, with quotes
    /// removed, so a block set to "'Times New Roman', serif" reports "Times New Roman".
    /// </summary>
    private static readonly (string Css, string Label)[] HtmlFonts =
    {
        ("Arial, sans-serif", "Arial"),
        ("Verdana, sans-serif", "Verdana"),
        ("Tahoma, sans-serif", "Tahoma"),
        ("'Trebuchet MS', sans-serif", "Trebuchet MS"),
        ("Georgia, serif", "Georgia"),
        ("'Times New Roman', serif", "Times New Roman"),
        ("'Courier New', monospace", "Courier"),
        ("'Segoe UI', sans-serif", "Segoe UI"),
        ("Calibri, sans-serif", "Calibri"),
    };
    /// <summary>
    /// Matches a whole script or style element including its contents. The \1 backreference
    /// requires the closing tag to name the same element, Singleline lets .*? cross line breaks,
    /// and the lazy quantifier stops at the first matching close, so two style blocks give two
    /// matches rather than one match spanning the text between them.
    /// </summary>
    private static readonly Regex PlainSkip = new(@"<(script|style)\b[^>]*>.*?</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches one character reference: a name such as &amp;amp;, a decimal form such as &amp;#39;
    /// or a hex form such as &amp;#x2F;, always ending in a semicolon; "&amp;amp" without it and
    /// "&amp; amp;" do not match. Group 1 holds the text between &amp; and the semicolon.
    /// </summary>
    private static readonly Regex PlainEntity = new(@"&(#x?[0-9a-fA-F]+|[a-zA-Z][a-zA-Z0-9]*);");
    /// <summary>
    /// Matches an opening or self-closing br, p, div, li, tr, h1-h6, dt or dd tag, such as
    /// "&lt;br/&gt;", "&lt;p class=a&gt;" or "&lt;h2&gt;"; closing tags like "&lt;/p&gt;" never
    /// match, and \b keeps "&lt;pre&gt;" and "&lt;dl&gt;" out.
    /// </summary>
    private static readonly Regex PlainBlockTag = new(@"<(br|p|div|li|tr|h[1-6]|dt|dd)\b[^>]*/?>", RegexOptions.IgnoreCase);
    private bool cropMode;
    private bool cropDragging;
    private Rect cropHost;
    private CropDrag cropDrag;
    private System.Windows.Point cropGrab;
    private Rect cropOrig;
    private bool hasCrop;
    private double cropRatio;
    private const double HandleSize = 10;
    private const double HandleHit = 9;
    private const double MinCrop = 6;
    private bool transOn;
    private bool transReplace;
    private PdfEditSession pe;
    private PeColorPicker peTextColor, peFillColor, peStrokeColor, peDropTarget;
    /// <summary>
    /// peClipSeq, peClipN and peClips are static, so one copy is shared by every overlay instance
    /// for the life of the process; peClipSeq has the same uint type that
    /// GetClipboardSequenceNumber returns.
    /// </summary>
    private static uint peClipSeq;
    private static int peClipN;
    private PdfEditLayer peLayer;
    private PdfObj peSel;
    private static List<PdfClip> peClips;
    private bool peMarq, peMarqAdd; private Point peMarqStart;
    private string peFile;
    private bool pdfEditMode;
    private bool peFilling;
    private PeDragKind peDrag;
    private int peHandle;
    private System.Windows.Point peGrab;
    private Rect peOrig;
    private DispatcherTimer peTextTimer;
    private static List<PeFontItem> peFonts;

    private bool peCycle;
    private Point peGrabHost;
    private Matrix peViewStart;
    private int peRenderPx;
    private DispatcherTimer peQualityTimer;
    private Point peCycleDown;

    private bool pdfSpreadOn;
    private bool pdfSpreadLoaded;
    private bool spreadSuspended;
    private bool spreadEditPending;
    private bool curIsPdf;
    private bool spreadShown;
    private double spreadLeftW, spreadRightW, spreadH;
    private bool spreadOtherIsLeft;
    private WpfImage peOtherImg;
    private Rectangle peOtherVeil;
    private double peOtherW;
    private string pdfFindPath;
    private string pdfFindQuery;
    private int pdfFindRun;
    private CancellationTokenSource qrCts;
    /// <summary>
    /// Whole-string check for a URL-like value: a scheme that starts with a letter and may contain
    /// letters, digits, +, . or - (so git+ssh qualifies), then ://, then one or more non-whitespace
    /// characters to the end. A scheme with no slashes, as in mailto:, or any value containing a
    /// space fails; IgnoreCase lets an upper-case scheme pass.
    /// </summary>
    private static readonly Regex UrlRx = new(@"^[a-z][a-z0-9+.-]*://\S+$", RegexOptions.IgnoreCase);
    private Services.RawDecoder.Session rawSession;
    private string rawPath;
    private bool rawAutoWb;
    private bool rawBuilt;
    private bool rawFirstRender;
    private CancellationTokenSource rawRenderCts;
    private int rawRenderId;
    private Slider rawEv, rawContrast, rawQuality;
    private TextBlock rawEvText, rawContrastText, rawQualityText, rawInfoText, rawStatus;
    private ComboBox rawFormat;
    private CheckBox rawWbBox;
    private Button rawSave;
    private StackPanel rawQualityRow;
    private const double RawDefaultContrast = 0.25;
    private List<SubtitleCue> subCues;
    private string subActive;
    private string pendingSubMedia, pendingSubFile;
    private DispatcherTimer subTimer;
    private const double ToolStep = 34;
    private bool imageToolsAvailable;
    private Dictionary<UIElement, (double Width, bool Visible)> spaceSaved;
    private DispatcherTimer chromeIdle;
    private bool chromeHidden;
    private System.Windows.Point lastChromePos;
    private bool upscaleBusy;
    private int index;
    private bool panning;
    private double curPixelW, curPixelH;
    private CancellationTokenSource loadCts;
    private int pdfPage;
    private int pdfPages;
    private string pdfCachePath;
    private CancellationTokenSource pdfPrefetchCts;
    private bool landOnLastPage;
    private string rawText;
    private DataView table;
    private string editorPath;
    private string csvPath;
    private bool editorEditable;
    private bool dirty;
    private bool loadingEditor;
    private static Cursor magnifierCursor;
    private int navDir;
    private bool navByPage;
    private Button busyArrow;
    private int loadSeq;
    private int lastEbookPage;
    private bool needsFit;
    private double panVx, panVy;
    private bool viewPan;
    /// <summary>
    /// Uses the same POINT type that GetCursorPos writes, which holds screen pixel coordinates
    /// rather than WPF device-independent units.
    /// </summary>
    private POINT panLock;
    private List<TagNode> tagNodes;
    private TagNode tagCurrent;
    private bool crumbSelecting;
    private TagLineRenderer tagRenderer;
    /// <summary>
    /// 3,000,000 characters; the underscores are only digit separators.
    /// </summary>
    private const int MaxTagParseChars = 3_000_000;
    private bool viewerMode;
    private bool windowFullscreen;
    private bool videoShown;
    private DispatcherTimer vidTimer;
    private DispatcherTimer vidHideTimer;
    private bool vidOpened;
    private bool vidPlaying;
    private bool updatingSeek;

    /// <summary>
    /// Returns a number the system changes whenever the clipboard contents change, so two reads
    /// that differ mean something was placed on the clipboard in between; the value says nothing
    /// about what was copied.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    /// <summary>
    /// Writes the pointer position in screen pixel coordinates into p and returns false if the call
    /// fails, in which case p should not be relied on.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT p);

    /// <summary>
    /// Moves the pointer to the given screen pixel coordinates, independent of WPF layout units and
    /// window position; returns false on failure.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);
}
