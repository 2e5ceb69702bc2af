/*
 * Decodes the program's embedded strings and checks a license text against an RSA key read from an
 * assembly resource. ValidateLicense takes the base64 block between two marker strings, decodes it
 * as strict UTF-8 XML, reads the name, number and edition elements, and verifies the XML
 * signature. Each failing stage returns false with an error message.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
namespace IxreLix {
 internal class Licensing {
 /// <summary>
 /// Removes spaces and maps '-', ',' and '.' back to '/', '+' and '='. It then base64-decodes, adds
 /// 7 to every byte with wraparound, and reads the bytes as ASCII.
 /// </summary>
 public static string DecodeString(string s) {
 s=s.Replace(" ","").Replace('-','/').Replace(',','+').Replace('.', '=');
 byte[] bytes=Convert.FromBase64String(s);
 for (int index=0; index<bytes.Length; index++) {
 bytes[index]+=7;
 }
 return Encoding.ASCII.GetString(bytes);
 }
 public static bool ValidateLicense(string orig, out string name, out string num, out string error) {
 name="";
 num="";
 error="";
 var resourceStream=typeof(Licensing).Assembly.GetManifestResourceStream(DecodeString("Pmd t a 2J aZ0Jn ZWJ nXlBabVxh J0JnX2gnYGJf"));
 var reader=new StreamReader(resourceStream);
 var keyXml=reader.ReadToEnd();
 reader.Close();
 var rsa=new RSACryptoServiceProvider();
 rsa.FromXmlString(keyXml);
 var startMarker=DecodeString("Ji YmGT5nbWtiWmc ZQmdlYmd e G VBa bVxhG UVi XF5nb F 4 ZO2VoXGQZJiYm");
 var endMarker=DecodeString("J iYmGT 5 nX RloX xk,Z2 1r Ylp nGUJnZWJn Xh lQ Wm1cYR lFYlxe Z2xe GTtlaFxkGSYmJg..");
 var startIndex=orig.IndexOf(startMarker);
 var endIndex=orig.IndexOf(endMarker);
 // Both markers must be present, with the start marker before the end marker. A missing marker
 // yields -1 and fails here.
 if (startIndex==-1 || endIndex==-1 || startIndex>endIndex) {
 error=DecodeString("UmhuaxllYlxeZ 2x eGWRech lib BlnaG0Zb1plYl 0nGRlCbR lsYWhu ZV0ZZ Wh oZBlsaGZebW FiZ2AZZWJkXh ltYWJsMwYDBgM.")+startMarker+DecodeString("BgM6Wjt bPFw9 XT5eP19A YEFh Q mJDY0R kR WV GZk dnS GhJaUpq S2 tMbE1tTm 5Pb1BwU X F SclNzBgM6Wj tb PFw9 XT5 eP1 9AYEFhQmJDY0Rk RWVGZkd nS G hJaU p qS2t MbE1 t Tm5Pb1B w UX FSc lNzB gM6Wj tbPF w9XT 5eP19A YE FhQm JD Y0RkRWVGZkdnSGhJaUpqS2tMbE1tTm5Pb1BwUXFSclNzBgM.")+endMarker;
 return false;
 }
 string licenseXml;
 // The exception fallbacks make invalid UTF-8, or characters outside code page 1252, throw instead
 // of being replaced.
 var utf8=Encoding.GetEncoding(65001,EncoderFallback.ExceptionFallback,DecoderFallback.ExceptionFallback);
 var windows1252=Encoding.GetEncoding(1252,EncoderFallback.ExceptionFallback,DecoderFallback.ExceptionFallback);
 try {
 var bodyStart=startIndex+startMarker.Length;
 orig=orig.Substring(bodyStart,endIndex-bodyStart).Trim();
 var licenseBytes=Convert.FromBase64String(orig);
 licenseXml=utf8.GetString(licenseBytes, 0, licenseBytes.Length);
 }
 catch (Exception exception) {
 error=DecodeString("R WJcXm dsXhlfWm Jl X l0ZbWgZXV5c aF1eMxk.")+exception.Message;
 return false;
 }
 XmlDocument document;
 try {
 document=new XmlDocument();
 document.LoadXml(licenseXml);
 }
 catch (Exception exception) {
 error=DecodeString("RWJcXmds Xh ldXlx oXV5dGU hEJRlbbm0Z X1piZV5dGW1oGWlaa2 xeGVFGRTMZ")+exception.Message;
 return false;
 }
 try {
 var signedXml=new SignedXml(document);
 var signatureNode=document.GetElementsByTagName(DecodeString("T GJgZ1p tbmte"),DecodeString("YW1taTMoKHBwcCdw LCdoa2AoKykpKSgp MihxZmVdbGJgHA.."))[0];
 signedXml.LoadXml((XmlElement)signatureNode);
 name=document.GetElementsByTagName(DecodeString("Z 1pmXg.."))[0].InnerText;
 try {
 // A name whose characters all fit code page 1252 is reread as UTF-8 bytes. If either step throws,
 // the name stays as read.
 name=utf8.GetString(windows1252.GetBytes(name.ToCharArray()));
 }
 catch (ArgumentException) { }
 num=document.GetElementsByTagName(DecodeString("b F 5rYlpl"))[0].InnerText;
 var edition=document.GetElementsByTagName(DecodeString("XGhuZ20."))[0].InnerText;
 if (edition!=DecodeString("Kg..")) {
 name=name+DecodeString("GSE.")+edition+DecodeString("GW 5sXmt sIg..");
 }
 // Name, number and edition are filled before this check, so they still hold values when a bad
 // signature returns false.
 if (!signedXml.CheckSignature(rsa)) {
 error=DecodeString("R WJcXmds X hlsYm BnW m1ua14Zb1 plYl 1abWJo ZxlfWmJlXl0n");
 return false;
 }
 }
 catch (Exception exception) {
 error=DecodeString("RWJcXm dsXh ldXl xo XV5dGVpnXRl RRkU ZaVprbF5dJRlb bm 0ZX1p iZV5dG W1oG W9aZWJdWm1eMxk.")+exception.Message;
 return false;
 }
 return true;
 }
 }
}
