/*
 * Builds a form-encoded report about this installation and posts it to the bug-report endpoint.
 * The report carries the registration key and hash, a checksum, the culture, the encoding, the OS
 * version and bitness, the application version, a reason, a uid, the registration flag and a log
 * id. The constructor fixes the kind, reason and log id. Send builds the body through GetLogPost
 * only when it is called, so registration data is read at send time. The reply is discarded, a
 * failed first attempt is retried once, and each failure is logged.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Bo;
using Helper;
using Setup;

namespace Licensing {
  public class AdditionalStats {
    private readonly string _what;
    private readonly string _reason;
    private readonly string _logId;
    bool _registered;

    public enum WhatStats {
      BugReport,
      StartupStats,
      Email
    }

    public AdditionalStats(WhatStats whatStats,bool registered,string reason,
                           string logId) {
      // The kind is resolved here, so an enum value with no case, such as Email, throws
      // ArgumentOutOfRangeException from the constructor before any request is built.
      _what = GetBugreportKind(whatStats);
      _registered = registered;
      _reason = reason;
      _logId = logId;
    }

    private static string GetBugreportKind(WhatStats whatStats) {
      switch ( whatStats ) {
        case WhatStats.BugReport:
          return "BugReport";

        case WhatStats.StartupStats:
          return "StartupStats";

        default:
          throw new ArgumentOutOfRangeException("whatStats");
      }
    }

    /// <summary>
    /// Pass false from callers; the catch block passes true so that at most two attempts are made.
    /// </summary>
    public void Send(bool second) {
      var post = GetLogPost();
      var request = WebRequest.Create(LabelSetup.BugReportLink);
      byte[] byteArray = Encoding.UTF8.GetBytes(post);
      request.Method = "POST";
      request.Timeout = 10000;
      request.ContentType = "application/x-www-form-urlencoded";
      request.ContentLength = byteArray.Length;
      try {
        Stream dataStream = request.GetRequestStream();
        dataStream.Write(byteArray,0,byteArray.Length);
        dataStream.Close();
        // The reply body is read to the end and dropped; only an exception changes what happens
        // next.
        using ( WebResponse response = request.GetResponse() ) {
          using ( dataStream = response.GetResponseStream() ) {
            using ( StreamReader reader = new StreamReader(dataStream) ) {
              // ReSharper disable once UnusedVariable
              string responseFromServer = reader.ReadToEnd();
            }
          }
        }
      } catch ( Exception ee ) {
        //ako send first nije uspeo, onda pokusaj drugi put
        if (!second)
          Send(true);
        // The retry runs before this line, so the first failure's message is logged after the
        // second attempt has finished.
        Logger.AppendLine(ee.Message,"WR_errSvc",true);
      }
    }

    private string GetLogPost() {
      var regN = Registration.RegisteredKey;
      if (regN == null)
        regN = "none";
      var regH = Registration.RegisteredHash;
      if (regH == null)
        regH = "none";

      var id = Helper.Helper.ComputerId;
      // The checksum is the hex text of a hash over the key (or "none") and the computer id.
      var dd = Registration.ByteArrToString(
        Registration.CreateHash(regN.ToString(),id));
      // Only the reason is URL-encoded. The other values are MySqlEscape'd or inserted raw, and
      // cksum is sent empty when it equals the fixed constant.
      return string.Format(

        "w={0}&nkey={1}&ss={2}&cksum={3}&ion={4}&l={5}&encoding={6}&la={7}&winver={8}&bit={9}&ver={10}&reason={11}&uid={12}&in={13}" +
        "&logid={14}",
        _what,regN,Helper.Helper.MySqlEscape(regH.ToString()),
        dd == "40B18F336BD50C2A9C06A06C1C4A7B0D0962D85DEB" ? string.Empty : dd,
        id,Helper.Helper.MyCultureInfo(),
        Helper.Helper.MySqlEscape(Encoding.Default.EncodingName),
        LabelSetup.LabelId,Environment.OSVersion.Version,
        BitTranslate(Helper.Helper.Is64BitOS),
        Helper.Helper.ApplicationVersionStr,
        WebUtility.UrlEncode(Helper.Helper.MySqlEscape(_reason)),
        Helper.Helper.MySqlEscape(UnambiguousTags.GetUid()),
        BitTranslate(_registered),
        _logId);
    }

    /// <summary>
    /// Also used for _registered, so in= carries "64" when registered and "32" otherwise.
    /// </summary>
    private static string BitTranslate(bool bit64) {
      if (!bit64)
        return "32";
      return "64";
    }
  }
}
