/*
 * Rate-limits requests per client address using comma-separated limit entries. Execute parses each
 * entry in turn and bumps a counter in a process-wide memory cache keyed by address, proSeries and
 * window seconds. It stops at the first entry that is exceeded and returns TooManyRequests,
 * blocking the address past twice the limit. A parsing error returns InternalServerError;
 * otherwise Continue is returned.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using SmartLibrary.Extensions;
using SmartLibrary.Logger;
using SmartLibrary.Models;
using SmartLibrary.Statics;
using System;

namespace SmartLibrary.NetCore.Helpers
{
    public static class CheckThrottle
    {
        /// <summary>
        /// One cache serves the whole process, so counts persist across calls until each entry's
        /// window ends.
        /// </summary>
        private static MemoryCache Cache { get; } = new MemoryCache(new MemoryCacheOptions());
        private static readonly object countLock = new();

        public static HttpStatusModel Execute(string throttleParams, string ip, string proSeries, SLogger log)
        {
            if (throttleParams.IsValid())
            {
                try
                {

                    string[] limit = null;
                    int value = 0;
                    TimeUnit timeUnit = TimeUnit.Day;
                    int second = 0;
                    int repeat = 0;
                    int currentCount = 1;
                    string ipSeries = string.Empty;
                    string[] limitSub = null;
                    int ipAdressIndex = 0;
                    int sIndex = 0;
                    int eIndex = 0;
                    string timeUnitString = string.Empty;
                    // Entries are checked in order, and the loop returns at the first one
                    // exceeded, so later entries are not counted for that request.
                    foreach (string param in throttleParams.Split(','))
                    {
                        currentCount = 1;
                        // The first of D, H, M or S found in the entry picks the unit. Splitting
                        // on it gives the window count before the letter and the repeat spec after
                        // it, so "1M60" allows 60 requests per 1 minute.
                        if (param.Contains("D"))
                        {
                            limit = param.Split('D');
                            timeUnit = TimeUnit.Day;
                            timeUnitString = "gün";
                        }
                        else if (param.Contains("H"))
                        {
                            limit = param.Split('H');
                            timeUnit = TimeUnit.Hour;
                            timeUnitString = "saat";
                        }
                        else if (param.Contains("M"))
                        {
                            limit = param.Split('M');
                            timeUnit = TimeUnit.Minute;
                            timeUnitString = "dakika";
                        }
                        else if (param.Contains("S"))
                        {
                            limit = param.Split('S');
                            timeUnit = TimeUnit.Second;
                            timeUnitString = "saniye";
                        }
                        else
                        {
                            log?.Critical("yetki kontrol mekanızmasında geçersiz bir kısıtlama verisi var!", ip, 0, param);
                            // An entry without a unit letter is logged and skipped, and the
                            // remaining entries stay in force.
                            continue;
                        }
                        // A non-numeric count throws here and is handled by the catch below as a
                        // server error.
                        value = Convert.ToInt32(limit[0]);

                        if (limit[1].Contains("|"))
                        {
                            // With overrides, the part before the first bar is the default limit:
                            // for "1M60|ip(5)" a request from ip gets 5 and any other address gets
                            // 60.
                            limitSub = limit[1].Split('|');
                            repeat = Convert.ToInt32(limitSub[0]);
                            // Only a whole "|address(" entry matches; an index of zero is treated
                            // as not found.
                            ipAdressIndex = limit[1].IndexOf("|" + ip + "(");
                            if (ipAdressIndex > 0)
                            {
                                sIndex = limit[1].IndexOf('(', ipAdressIndex);
                                // Reads the digits between the '(' after the match and the next
                                // ')', so "(5)" yields 5.
                                eIndex = Convert.ToInt32(limit[1].Substring(sIndex + 1, limit[1].IndexOf(')', sIndex) - sIndex - 1));
                                repeat = eIndex;
                            }
                        }
                        else
                            repeat = Convert.ToInt32(limit[1]);

                        second = (int)timeUnit.GetSeconds(value);
                        // Entries with the same window length share one key and so one counter.
                        ipSeries = string.Format("{0}-{1}-{2}", ip, proSeries, second);

                        // The window ends a fixed time after its first request; later requests
                        // count in it without moving its end. The lock keeps concurrent counts whole.
                        DateTime expiry = DateTime.Now.AddSeconds(second);
                        lock (countLock)
                        {
                            object cacheValue = Cache.Get(ipSeries);
                            // A missing or expired key gives null, so the pattern fails and the
                            // count starts at 1 with a fresh end time.
                            if (cacheValue is (int count, DateTime end))
                                (currentCount, expiry) = (count + 1, end);
                            // The entry expires at the stored window end, after which the next
                            // request opens a new window.
                            Cache.Set(ipSeries, (currentCount, expiry), expiry);
                        }
                        // Rejected requests are still counted, so a client that keeps trying
                        // drives the count up within the window.
                        if (currentCount > repeat)
                        {
                            log?.Error(string.Format("{0} {1} için izin verilen erişim sayısı[{2}] aşıldı!", value, timeUnitString, repeat), ip);
                            // With repeat 60, request 61 is refused, and from request 121 on the
                            // address is also blocked.
                            if (currentCount > repeat * 2)
                            {
                                log?.Info("Erişim konusunda ısrarcı olunduğu için ip engellendi", ip);
                                IP.Block(ip);
                            }
                            // Values carries the window length in seconds.
                            return new HttpStatusModel(HttpStatus.TooManyRequests)
                            {
                                Message = string.Format("{0} {1} için izin verilen erişim sayısı[{2}] aşıldı!", value, timeUnitString, repeat),
                                Values = second.ToString()
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    log?.Critical("Erişim sayısı kontrol edilirken beklenmedik bir hata oluştu!", ip, 0, throttleParams, ex);
                    // Any parsing failure above ends all checks for this call and returns the
                    // exception message with the raw parameters.
                    return new HttpStatusModel(HttpStatus.InternalServerError)
                    {
                        Message = ex.Message,
                        Values = throttleParams
                    };
                }
            }

            // Reached when throttleParams fails IsValid or no entry went over its limit.
            return new HttpStatusModel(HttpStatus.Continue);
        }
    }
}
