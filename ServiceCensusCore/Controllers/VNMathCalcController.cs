/*
 * Anonymous endpoints that add two currency amounts or multiply an amount by an integer quantity,
 * all read from the query string. The L parameter names the culture used both to parse with
 * NumberStyles.Currency and to format the result. Any exception, such as an unknown culture name,
 * text that does not parse or a decimal overflow, is logged, and the string "0" is returned
 * instead.
 */
using System;
using System.Globalization;
using System.Web;
using System.Web.Mvc;
using MqUtilsNET;

namespace ServiceCensusCore.Controllers
{
  public class VNMathCalcController : Controller
  {
        [AllowAnonymous]
        public string APlusB_Curr()
        {
            try
            {
                decimal V1 = 0;
                decimal V2 = 0;
                string v1 = MqCenUtils.IfNull(Request.QueryString.Get("V1"));
                string v2 = MqCenUtils.IfNull(Request.QueryString.Get("V2"));
                // When L is missing and comes back as an empty string, new CultureInfo("") gives
                // the invariant culture.
                string locale = MqCenUtils.IfNull(Request.QueryString.Get("L"));

                MqEventLog.LogInformation($"APlusB_Curr: val1={v1}; val2={v2}; locale={locale}", MqEventLog.EventLogLevel.Debug);
                CultureInfo cultureLoc = new CultureInfo(locale);
                MqEventLog.LogInformation($"APlusB_Curr: cultureLoc={cultureLoc.DisplayName}", MqEventLog.EventLogLevel.Debug);

                // An empty value counts as zero. For example, with L=en-US, V1="$1,200.50" and V2
                // empty, the sum is 1200.50 and the response is "1200.50".
                if (v1 != "")
                {
                    V1 = Decimal.Parse(v1, NumberStyles.Currency, cultureLoc);
                }
                if (v2 != "")
                {
                    V2 = Decimal.Parse(v2, NumberStyles.Currency, cultureLoc);
                }
                decimal result = V1 + V2;

                MqEventLog.LogInformation($"APlusB_Curr returning {result.ToString(cultureLoc)}", MqEventLog.EventLogLevel.Debug);
                return result.ToString(cultureLoc);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return "0";
            }
        }

        [AllowAnonymous]
        public string ATimesB_Curr()
        {
            try
            {
                // The quantity goes through IfNullL, so it is an integer and is never parsed with
                // the currency culture.
                int Q = MqCenUtils.IfNullL(Request.QueryString.Get("Q"));
                decimal V = 0;
                string v = MqCenUtils.IfNull(Request.QueryString.Get("V"));
                string locale = MqCenUtils.IfNull(Request.QueryString.Get("L"));

                MqEventLog.LogInformation($"ATimesB_Curr: qty={Q}; val={v}; locale={locale}", MqEventLog.EventLogLevel.Debug);
                CultureInfo cultureLoc = new CultureInfo(locale);
                MqEventLog.LogInformation($"ATimesB_Curr: cultureLoc={cultureLoc.DisplayName}", MqEventLog.EventLogLevel.Debug);

                if (v != "")
                {
                    V = Decimal.Parse(v, NumberStyles.Currency, cultureLoc);
                }
                // Example: Q=3 and V="2.50" give 7.50, returned as "7.50" in en-US.
                decimal result = Q * V;

                MqEventLog.LogInformation($"ATimesB_Curr returning {result.ToString(cultureLoc)}", MqEventLog.EventLogLevel.Debug);
                return result.ToString(cultureLoc);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return "0";
            }
        }
    }
}
