using Microsoft.AspNetCore.Routing;

namespace SmartLibrary.NetCore.Helpers
{
    /// <summary>
    /// TagHelper sınıflarında rota dictionary tipini oluşturmaya yardımcı olur
    /// </summary>
    public static class WebHelper
    {
        /// <summary>
        /// String formattaki bir path'i Route dictionary tipine çevirir
        /// </summary>
        /// <param name="pathSerie">Path serisi / ile birleştirilmiş olma zorunluluğu vardır</param>
        public static RouteValueDictionary SetRouteValueDictionary(string pathSerie)
        {
            RouteValueDictionary markedRoute = new RouteValueDictionary();
            // Empty segments are dropped, so "/Admin//Home/Index/" still gives three parts.
            string[] seperatedRoute = pathSerie.Split(['/'], StringSplitOptions.RemoveEmptyEntries);

            // Three parts map to area, controller and action; zero or more than three give an
            // empty dictionary.
            if (seperatedRoute.Length == 3)
            {
                markedRoute.Add("area", seperatedRoute[0]);
                markedRoute.Add("controller", seperatedRoute[1]);
                markedRoute.Add("action", seperatedRoute[2]);
            }
            else if (seperatedRoute.Length == 2)
            {
                markedRoute.Add("controller", seperatedRoute[0]);
                markedRoute.Add("action", seperatedRoute[1]);
            }
            else if (seperatedRoute.Length == 1)
            {
                markedRoute.Add("action", seperatedRoute[0]);
            }

            return markedRoute;
        }
    }
}
