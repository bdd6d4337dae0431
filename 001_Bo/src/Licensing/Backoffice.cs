/*
 * Fetches an online configuration as JSON from the backoffice endpoint, keeps an AES-encrypted
 * copy in config2.json under AppData, and can copy it into Global. The constructor must build POST
 * before DeserializeData runs, because GetJsonStr sends that text. The body holds the label id,
 * la3 when a mark exists, the culture as another la, and the key as k. With assignGlobal set, a
 * fresh reply overwrites the cache, or else the cache is read; if neither gives a config, Global
 * gets fixed defaults. OnlineArrangement and OnlineConfiguration are plain field classes, and
 * OnlineConfiguration is the shape the JSON is deserialized into.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Helper;
using Newtonsoft.Json;
using Setup;
using Util.CryptoTools;

namespace Licensing {
  public class Backoffice {
    private string POST {
      get;

      set;
    }

    private void SetPost(string post) {
      POST = post;
    }

    private static readonly string _backoffice = Path.Combine(Helper.Helper.AppData,
      "config2.json");

    public Backoffice(string key,bool assignGlobal) {
      var mark = Helper.Helper.MyCultureInfo();
      SetPost(GetLabelMarkInPostValues());
      if (mark != null)
        SetPost(POST + string.Format("&la={0}",mark));

      SetPost(POST + string.Format("&k={0}",key));
      // The fetch happens even when assignGlobal is false, so UninstallLink and InstallLink can
      // still use the reply.
      OnlineConfig = DeserializeData();

      var values = Helper.Helper.ReadVarsFromFile();
      if (assignGlobal) {
        LabelSetup.GetCustom1Key();
        if (OnlineConfig != null)
          SaveConfigFile();
        else
          OnlineConfig = ReadConfigFile();
        // Reached when both the request and the cached file gave nothing. Trial settings fall back
        // to 30 days, enabled, with the popup delayed by 7 days.
        if (OnlineConfig == null) {
          Global.AboutUs = string.Empty;
          Global.DelayTrialPopup = true;
          Global.DelayTrialPopupByDays = 7;
          Global.TrialWillLastDays = 30;
          Global.Trialenabled = true;
          Global.BuyLink = string.Empty;
          Global.Support = string.Empty;
          Global.MainProductPage = string.Empty;
          Global.MainProductPageText = string.Empty;
          Global.Linkafterinstall = string.Empty;
          Global.Linkafteruninstall = string.Empty;
          Global.RenewLink = string.Empty;
          Global.SplashPopupTime = DateTime.MinValue;
          Global.ForceUpdate = false;
          Global.PushUpdate = false;
          Global.PhoneNum = string.Empty;
          Global.WillExpireDays = string.Empty;
          return;
        }

        // Only AboutUs, BuyLink, Support, MainProductPage and RenewLink get the query variables
        // from the file; the install and uninstall links are copied unchanged.
        Global.AboutUs = AddVars(OnlineConfig.AboutUs,values);
        Global.DelayTrialPopup = OnlineConfig.DelayTrialPopup;
        Global.DelayTrialPopupByDays = OnlineConfig.DelayTrialPopupByDays;
        Global.TrialWillLastDays = OnlineConfig.TrialWillLastDays;
        Global.Trialenabled = OnlineConfig.Trialenabled;
        Global.BuyLink = AddVars(OnlineConfig.BuyLink,values);
        Global.Support = AddVars(OnlineConfig.Support,values);
        Global.MainProductPage = AddVars(OnlineConfig.MainProductPage,values);
        Global.MainProductPageText = OnlineConfig.MainProductPageText;
        Global.Linkafterinstall = OnlineConfig.Linkafterinstall;
        Global.Linkafteruninstall = OnlineConfig.Linkafteruninstall;
        Global.RenewLink = AddVars(OnlineConfig.RenewLink,values);
        // A missing time becomes DateTime.MinValue, the same as in the default branch.
        Global.SplashPopupTime = OnlineConfig.SplashPopupTime
                                 ?? DateTime.MinValue;
        Global.ForceUpdate = OnlineConfig.ForceUpdate;
        Global.PushUpdate = OnlineConfig.PushUpdate;
        Global.PhoneNum = OnlineConfig.PhoneNum;
        Global.WillExpireDays = OnlineConfig.WillExpireDays;
        // A push popup task is scheduled only for non-admin runs, and only when the guid, image
        // and time are all present; the link may be null.
        if (!Helper.Helper.IsAdmin) {
          if (OnlineConfig.ForcePopupGuid != null
              && OnlineConfig.ForcePopupImage != null
              && OnlineConfig.ForcePopupTime != null)
            ScheduledTasks.CreatePushPopupTask((DateTime)OnlineConfig.ForcePopupTime,
              OnlineConfig.ForcePopupGuid,OnlineConfig.ForcePopupImage,
              OnlineConfig.ForcePopupLink);
        }
      }
    }

    /// <summary>
    /// la3 is added only when GetMark returns a value, for example "la=&lt;label&gt;&amp;la3=5".
    /// </summary>
    private static string GetLabelMarkInPostValues() {
      int? mark = Helper.Helper.GetMark();
      if (mark != null) {
        return string.Format("la={0}&la3={1}",LabelSetup.LabelId,mark);
      }

      return string.Format("la={0}",LabelSetup.LabelId);
    }

    /// <summary>
    /// Example: str "buy?a=1" with values "?u=2" gives "buy?a=1&amp;u=2", and str "buy" gives
    /// "buy?u=2". Every '?' in values is replaced, and empty input returns str unchanged.
    /// </summary>
    private string AddVars(string str,string values) {
      if (string.IsNullOrEmpty(str))
        return str;
      if (string.IsNullOrEmpty(values))
        return str;

      return string.Format("{0}{1}",str,str.Contains("?") ? values.Replace('?',
        '&') : values);
    }

    /// <summary>
    /// Null until a config has been fetched or read.
    /// </summary>
    public string UninstallLink {
      get {
        if (OnlineConfig != null)
          return OnlineConfig.Linkafteruninstall;
        return null;
      }
    }

    public string InstallLink {
      get {
        if (OnlineConfig != null)
          return OnlineConfig.Linkafterinstall;
        return null;
      }
    }

    /// <summary>
    /// Returns null when the file is missing, or when decryption or parsing fails, in which case
    /// the error is logged.
    /// </summary>
    public static OnlineConfiguration ReadConfigFile() {
      if (!File.Exists(_backoffice))
        return null;

      try {
        using ( var sr = new StreamReader(_backoffice) ) {
          var decrypted = Crypto.DecryptStringAes(sr.ReadToEnd());
          return JsonConvert.DeserializeObject<OnlineConfiguration>(
            decrypted);
        }
      } catch ( Exception ee ) {
        Logger.AppendLine(ee.Message,"OpenCfgErr",true);
        return null;
      }
    }

    /// <summary>
    /// Overwrites the whole file. Errors are logged and swallowed, so the in-memory config stays in
    /// use.
    /// </summary>
    private void SaveConfigFile() {
      try {
        var json = JsonConvert.SerializeObject(OnlineConfig);
        using ( var sw = new StreamWriter(_backoffice,false) )
          sw.Write(Crypto.EncryptStringAes(json));
      } catch ( Exception ee ) {
        Logger.AppendLine(ee.Message,"SaveCfgErr",true);
      }
    }

    public OnlineConfiguration OnlineConfig {
      get;

      private set;
    }

    /// <summary>
    /// Two GetJsonStr calls, each of which retries once, allow up to four POSTs of 5000 ms each
    /// before null is returned.
    /// </summary>
    private OnlineConfiguration DeserializeData() {
      try {
        var retVal = GetJsonStr(false);
        if (retVal == null) {
          retVal = GetJsonStr(false);
          if (retVal == null)
            return null;
        }
        var response = JsonConvert.DeserializeObject<OnlineConfiguration>(
          retVal);
        // A reply whose JsonSuccess is false counts as no reply, so the constructor neither caches
        // it nor copies it into Global.
        if (response != null)
          if (!response.JsonSuccess)
            return null;
        return response;
      } catch ( Exception ee ) {
        Logger.AppendLine(ee.Message,"deserializeErr",true);
        return null;
      }
    }

    private string GetJsonStr(bool retry) {
      WebRequest request =
        WebRequest.Create(LabelSetup.BackofficeLink);

      byte[] byteArray = Encoding.UTF8.GetBytes(POST);
      request.Method = "POST";
      request.Timeout = 5000;
      request.ContentType = "application/x-www-form-urlencoded";
      request.ContentLength = byteArray.Length;
      try {
        using ( Stream dataStream = request.GetRequestStream() )
          dataStream.Write(byteArray,0,byteArray.Length);
        using ( WebResponse response = request.GetResponse() )
          using ( Stream dataStream = response.GetResponseStream() )
            using ( StreamReader reader = new StreamReader(dataStream) )
              return reader.ReadToEnd();
      } catch ( Exception ee ) {
        // The first exception triggers one retry; only the retry's failure is logged.
        if (!retry)
          return GetJsonStr(true);
        Logger.AppendLine(ee.Message,"jsonParse_Err",true);
        return null;
      }
    }
  }

  public class OnlineArrangement {
    public string IpAddress;
    public string Key;
    public string ActivationDate;
    public string ExpirationDate;
    public string Canceled;
    public string SoftReset;
    public string CountryCode;
    public string Batch;
    public string Mark;
    public string Duration;
    public bool JsonSuccess;
  }

  public class OnlineConfiguration {
    public bool DelayTrialPopup;
    public int DelayTrialPopupByDays;
    public int TrialWillLastDays;
    public bool Trialenabled;
    public string BuyLink;
    public string AboutUs;
    public string Support;
    public string MainProductPage;
    public string Linkafterinstall;
    public string Linkafteruninstall;
    public string RenewLink;
    public DateTime? SplashPopupTime;
    bool _showSplash;

    /// <summary>
    /// Returns false whatever the stored flag when no time is set or the year is 1900 or earlier. A
    /// DateTime.MinValue time (year 1) therefore never shows the splash.
    /// </summary>
    public bool ShowSplash {
      get {
        if (SplashPopupTime == null || SplashPopupTime.Value.Year <= 1900)
          return false;
        return _showSplash;
      }

      set {
        _showSplash = value;
      }
    }

    public bool ForceUpdate;
    public bool PushUpdate;
    public string PhoneNum;
    public string WillExpireDays;
    public bool JsonSuccess;
    public string MainProductPageText;
    public string ForcePopupImage;
    public string ForcePopupLink;
    public string ForcePopupGuid;
    /// <summary>
    /// Nullable; the constructor casts it only after checking it for null.
    /// </summary>
    public DateTime? ForcePopupTime;
  }
}
