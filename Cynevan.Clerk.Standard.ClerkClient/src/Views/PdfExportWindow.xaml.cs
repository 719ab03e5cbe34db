/*
 * Renders Markdown to a PDF using a hidden WebView2 window that the XAML places far off-screen.
 * RenderMarkdownToPdfAsync builds a self-contained HTML page with BuildHtml, writes it to a temp
 * file and navigates to it. It then waits for the page's images to load and prints to PDF. The
 * page uses the bundled marked library to turn Markdown into HTML. ImgFixScript then rewrites
 * absolute local image paths into file URLs before the HTML is inserted.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Cynevan.Clerk.Standard.ClerkClient.Views
{
    public partial class PdfExportWindow : Window
    {
        private PdfExportWindow() { InitializeComponent(); }

        /// <summary>
        /// Never throws: blank input, a navigation failure or timeout, and any exception all return
        /// false. The window and the temp file are always cleaned up in finally.
        /// </summary>
        public static async Task<bool> RenderMarkdownToPdfAsync(string markdown, string outPath)
        {
            if (string.IsNullOrWhiteSpace(markdown) || string.IsNullOrWhiteSpace(outPath)) return false;
            var win = new PdfExportWindow();
            string tmpFile = null;
            try
            {
                win.Show();
                await win.PdfWebView.EnsureCoreWebView2Async();
                string html = BuildHtml(markdown);
                // The GUID in "N" format gives each export its own temp file, so concurrent
                // exports do not overwrite each other's HTML.
                tmpFile = Path.Combine(Path.GetTempPath(), "clerk-pdf-" + Guid.NewGuid().ToString("N") + ".html");
                File.WriteAllText(tmpFile, html, Encoding.UTF8);
                var tcs = new TaskCompletionSource<bool>();
                EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = null;
                handler = (s, e) =>
                {
                    // The handler detaches itself on the first completion, so a later navigation
                    // cannot touch this already-finished TaskCompletionSource.
                    win.PdfWebView.CoreWebView2.NavigationCompleted -= handler;
                    tcs.TrySetResult(e.IsSuccess);
                };
                win.PdfWebView.CoreWebView2.NavigationCompleted += handler;
                win.PdfWebView.CoreWebView2.Navigate(new Uri(tmpFile).AbsoluteUri);
                // Succeeds only if navigation finished before the 20000 ms delay and reported
                // success; a timeout counts as failure.
                var ok = await Task.WhenAny(tcs.Task, Task.Delay(20000)) == tcs.Task && tcs.Task.Result;
                if (!ok) return false;
                await Task.Delay(250);
                // Polls up to 40 times at 100 ms (about 4 s) until every image reports complete.
                // ExecuteScriptAsync returns the JSON text "true". A script error stops polling
                // and printing proceeds anyway.
                for (int i = 0; i < 40; i++)
                {
                    string done;
                    try { done = await win.PdfWebView.CoreWebView2.ExecuteScriptAsync("Array.prototype.every.call(document.images,function(im){return im.complete;})"); }
                    catch { break; }
                    if (string.Equals(done, "true", StringComparison.OrdinalIgnoreCase)) break;
                    await Task.Delay(100);
                }
                CoreWebView2PrintSettings settings = null;
                try
                {
                    settings = win.PdfWebView.CoreWebView2.Environment.CreatePrintSettings();
                    // 8.27 × 11.69 inches is A4, with 0.6-inch margins on all sides; backgrounds
                    // are printed so code-block and table-header shading appears.
                    settings.PageWidth = 8.27;
                    settings.PageHeight = 11.69;
                    settings.MarginTop = 0.6;
                    settings.MarginBottom = 0.6;
                    settings.MarginLeft = 0.6;
                    settings.MarginRight = 0.6;
                    settings.ShouldPrintBackgrounds = true;
                }
                catch { settings = null; }
                return await win.PdfWebView.CoreWebView2.PrintToPdfAsync(outPath, settings);
            }
            catch { return false; }
            finally
            {
                try { win.Close(); } catch { }
                try { if (tmpFile != null && File.Exists(tmpFile)) File.Delete(tmpFile); } catch { }
            }
        }

        private static string BuildHtml(string markdown)
        {
            string marked = "";
            try
            {
                // marked.min.js is read from the Views folder beside the executable. If it is
                // missing or unreadable, the script is empty and the page falls back to plain
                // text.
                var p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Views", "marked.min.js");
                if (File.Exists(p)) marked = File.ReadAllText(p);
            }
            catch { }
            // Serializing to JSON yields a valid JavaScript string literal. Escaping "</" stops a
            // "</script>" inside the Markdown from closing the inline script early.
            string json = JsonSerializer.Serialize(markdown ?? "")
                .Replace("</", "<\\/");
            // A fresh 16-byte random nonce per page; the CSP only runs scripts carrying it, so
            // script tags produced from the Markdown do not execute.
            var nonceBytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(nonceBytes);
            string nonce = Convert.ToBase64String(nonceBytes);
            // The last script renders and fixes images. If marked is undefined or parsing throws,
            // the raw Markdown is shown as text instead.
            return "<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\">" +
                   "<meta http-equiv=\"Content-Security-Policy\" content=\"script-src 'nonce-" + nonce + "'\"><style>\n" +
                   "html,body{margin:0;padding:0}\n" +
                   "body{font-family:'Microsoft YaHei','PingFang SC','Segoe UI',sans-serif;font-size:13px;line-height:1.75;color:#111}\n" +
                   "#doc{padding:0}\n" +
                   "h1,h2,h3,h4{color:#111;margin:14px 0 8px;line-height:1.4}\n" +
                   "h1{font-size:20px}h2{font-size:16px}h3{font-size:14px}\n" +
                   "p{margin:6px 0}\n" +
                   "ul,ol{padding-left:22px;margin:6px 0}li{margin:3px 0}\n" +
                   "pre{background:#f6f7f9;border:1px solid #e1e4e8;border-radius:6px;padding:10px 12px;margin:8px 0;\n" +
                   "  white-space:pre-wrap;word-break:break-word;font-family:Consolas,'Courier New',monospace;font-size:12px;line-height:1.6}\n" +
                   "code{font-family:Consolas,'Courier New',monospace;background:#f0f1f3;padding:1px 5px;border-radius:4px;font-size:12px}\n" +
                   "pre code{background:none;padding:0}\n" +
                   "blockquote{border-left:3px solid #d0d7de;color:#555;margin:8px 0;padding:2px 12px}\n" +
                   "a{color:#0b66c3;text-decoration:none}\n" +
                   "table{border-collapse:collapse;margin:8px 0;font-size:12.5px}\n" +
                   "th,td{border:1px solid #c9ced6;padding:5px 10px;text-align:left}\n" +
                   "th{background:#f2f4f7}\n" +
                   "img{max-width:100%}\n" +
                   "hr{border:none;border-top:1px solid #ddd;margin:12px 0}\n" +
                   "</style></head><body><div id=\"doc\"></div><script nonce=\"" + nonce + "\">" + marked + "</script><script nonce=\"" + nonce + "\">" + ImgFixScript + "</script>" +
                   "<script nonce=\"" + nonce + "\">try{document.getElementById('doc').innerHTML=clerkFixImages(marked.parse(" + json + "));}catch(e){document.getElementById('doc').textContent=" + json + ";}</script></body></html>";
        }

        // normalize any local image paths referenced from document/report markdown:
        //  * URL-decode so Chinese filenames round-trip
        //  * relative paths and data:/http(s):/blob:/mailto: sources are left intact
        //  * absolute paths produce a file:// URL; '#' / '?' are re-encoded because
        //    they would be parsed as fragment / query markers inside attribute srcs
        private const string ImgFixScript =
@"
function clerkLocalPath(raw){
  if(!raw) return '';
  var s=String(raw).trim(); if(!s) return '';
  if(/^(?:data:|https?:|blob:|mailto:)/i.test(s)) return '';
  if(/%[0-9A-Fa-f]{2}/.test(s)){try{s=decodeURIComponent(s);}catch(e){}}
  var p=s.replace(/\\/g,'/');
  if(/^file:\/\//i.test(p)) p=p.replace(/^file:\/{2,}/i,'');
  else if(p.indexOf('//')===0){}
  else if(!(/^[a-zA-Z]:\//.test(p)||p.charAt(0)==='/')) return '';
  return p;
}
function clerkFixImages(html){
  if(!html||typeof html!=='string') return html;
  return html.replace(/<img\b[^>]*>/gi,function(tag){
    return tag.replace(/(\bsrc\s*=\s*)(""([^""]*)""|'([^']*)'|([^\s>]+))/i,function(m,pre,all,dq,sq,bare){
      var raw=dq!=null?dq:(sq!=null?sq:bare);
      var p=clerkLocalPath(raw); if(!p) return m;
      var url;
      if(p.indexOf('//')===0) url='file:'+encodeURI(p);
      else{ if(p.charAt(0)!=='/') p='/'+p; url='file://'+encodeURI(p).replace(/#/g,'%23').replace(/\?/g,'%3F'); }
      return pre+'""'+url+'""';
    });
  });
}";
    }
}
