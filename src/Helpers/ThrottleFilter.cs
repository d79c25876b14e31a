/*
 * Rate-limits requests per IP and route. It parses JSON rules and, for each rule, resolves the
 * IP's limit and counts hits in a cached fixed window. The first rule that is exceeded returns 429
 * and may block the IP. Errors give 500, and passing or missing rules give 100. Counters live in
 * SmartData under keys built from IP, route and window length, and every update is guarded by one
 * shared lock.
 */
using SmartLibrary.Extensions;
using SmartLibrary.Logger;
using SmartLibrary.Models;
using SmartLibrary.Statics;

namespace SmartLibrary.NetCore.Helpers
{
    /// <summary>
    /// Erişimi geçilen IP erişime engeller ve güvenlik katmanında karşılayacağı tüm parametreleri sınar ve ona göre aksiyonlar alır.
    /// </summary>
    internal static class ThrottleFilter
    {
        /// <summary>
        /// One lock for every IP and route, so each read-increment-store on the cache happens
        /// whole.
        /// </summary>
        private static readonly object countLock = new();

        /// <summary>
        /// Scurty katmanına post edilen parametreleri sınar ve gerektiği durumlarda aksiyon alır
        /// </summary>
        /// <param name="throttleParams">Request edilen into json</param>
        /// <param name="ip">Limit için kontrol edilecek ip</param>
        /// <param name="proSeries">Limit için kontrol edilecek rota</param>
        /// <param name="log">Throttle katmanında hata oluşursa hataları loglamak için isteğe bağlı logger nesnesi</param>
        internal static HttpStatusModel Execute(string throttleParams, string ip, string proSeries, SLogger log)
        {
            if (throttleParams.IsValid())
            {
                try
                {
                    var model = new ThrottlesModel(throttleParams);
                    foreach (var rule in model.Rules)
                    {
                        // Starts at 1 so a request with no cache entry counts as the window's
                        // first hit.
                        int currentCount = 1;
                        int maxCount = rule.MaxCount;

                        if (rule.PrivateIPs.IsValid())
                        {
                            // The first matching entry wins, either an exact IP or a range written
                            // with '-' or '/'.
                            foreach (var privateLimit in rule.PrivateIPs)
                            {
                                if (privateLimit.Key == ip)
                                {
                                    maxCount = privateLimit.Value;
                                    break;
                                }

                                if (privateLimit.Key.Contains('-') || privateLimit.Key.Contains('/'))
                                {
                                    var ipRange = new IPRange(privateLimit.Key);
                                    if (ipRange.Contains(ip))
                                    {
                                        maxCount = privateLimit.Value;
                                        break;
                                    }
                                }
                            }
                        }

                        // With maxCount 10 and AttemptCount 5, blocking starts above 15; with
                        // AttemptCount 0 it starts above 20.
                        int maxCountToBlock = rule.AttemptCount > 0 ? maxCount + rule.AttemptCount : maxCount * 2;
                        int multiple = rule.Multiple;
                        int throttle = (int)rule.TimeUnit.GetSeconds(multiple);
                        string cacheKey = $"{ip}-{proSeries}-{throttle}";
                        // The window ends a fixed time after its first request; later requests
                        // count in it without moving its end. The lock keeps concurrent counts whole.
                        DateTime expiry = DateTime.Now.AddSeconds(throttle);
                        lock (countLock)
                        {
                            // The window end is stored beside the count and re-stored as the
                            // entry's expiry.
                            if (SmartData.Get(cacheKey) is (int count, DateTime end)) (currentCount, expiry) = (count + 1, end);
                            SmartData.Set(cacheKey, (currentCount, expiry), expiry);
                        }

                        // Returning here means later rules are neither checked nor counted for
                        // this request.
                        if (currentCount > maxCount)
                        {
                            string time = rule.TimeUnit.GetEnumDescription();
                            log?.Error($"{multiple} {time} için izin verilen erişim limiti[{maxCount}] aşıldı!", ip);

                            if (currentCount > maxCountToBlock)
                            {
                                log?.Info("Erişim konusunda ısrarcı olunduğu için ip engellendi", ip);
                                // With a blocking threshold of 15, the 16th hit in the window
                                // blocks the IP.
                                IP.Block(ip);
                            }

                            // Values carries the window length in seconds.
                            return new HttpStatusModel(429)
                            {
                                Message = $"{multiple} {time} için izin verilen erişim limiti[{maxCount}] aşıldı!",
                                Values = throttle.ToString()
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    log?.Critical("Erişim limiti kontrol edilirken beklenmedik bir hata oluştu!", ip, 0, throttleParams, null, null, null, null, null, 0, null, ex);
                    // The exception message and the raw rules are sent back in the 500 model.
                    return new HttpStatusModel(500)
                    {
                        Message = ex.Message,
                        Values = throttleParams,
                        Description = "Erişim limiti kontrol edilirken beklenmedik bir hata oluştu!"
                    };
                }
            }

            // 100 signals the request may proceed; empty rule text also ends here.
            return new HttpStatusModel(100);
        }
    }
}
