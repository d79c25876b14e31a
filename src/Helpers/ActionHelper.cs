/*
 * Builds a list of every action in the MVC controllers of one assembly, then keeps it in a static
 * cache for later calls. The list holds each action's area, controller, action name, HTTP verb,
 * attributes, route template and parameters. It picks the assembly and its controller types, then
 * walks each public method they declare. Each method becomes a ProcessModel, and its parameters
 * are serialized into it as JSON.
 */
using Microsoft.AspNetCore.Mvc;
using SmartLibrary.Extensions;
using SmartLibrary.Models;
using SmartLibrary.Statics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SmartLibrary.NetCore.Helpers
{
    /// <summary>
    /// MVC yapısındaki action yöntemleri geri dönüş nesnesi türünü çıkartmaya yardımcı olur.
    /// </summary>
    public static class ActionHelper
    {
        /// <summary>
        /// Cache shared by every call. Once filled, it is returned as is, so only the arguments of
        /// the call that filled it decide its contents.
        /// </summary>
        static List<ProcessModel> availables;
        /// <summary>
        /// Varsayılan assembly üzerindeki tüm action yöntemlerini geri döner!
        /// </summary>
        /// <param name="anyAssemblyType">Herhangi bir class tipi seçilir[Onscreen actionlara erişmek isteniyorsa mutlaka controller tipi gönderilmelidir!]</param>
        /// <param name="assemblyFilePath">Direkt olarak dll uzantılı dosya yolu ile assembly bilgisi set edilebilir</param>
        /// <param name="proLayer">Onscreen mı Offscreen mi anlamak için</param>
        public static List<ProcessModel> GetAvailables(Type anyAssemblyType = null, string assemblyFilePath = null, string proLayer = "Web")
        {
            if (availables.IsValid()) return availables;
            try
            {
                // The assembly is chosen in order: the given type's assembly, then a DLL loaded
                // from the given path, then the assembly that contains this helper.
                Assembly assembly = anyAssemblyType != null ? anyAssemblyType.Assembly : (assemblyFilePath.IsValid() ? Assembly.LoadFile(assemblyFilePath) : Assembly.GetExecutingAssembly());

                // DeclaredOnly keeps methods inherited from Controller out of the list.
                // Compiler-generated methods, such as auto-property accessors, are also removed,
                // so mostly hand-written public methods remain.
                List<MethodInfo> actionMethods = assembly.GetTypes().Where(type => typeof(Controller).IsAssignableFrom(type)).SelectMany(type => type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)).Where(m => !m.GetCustomAttributes(typeof(CompilerGeneratedAttribute), true).Any()).ToList();

                // The list is filled apart and shared only when whole, so a concurrent first call
                // never sees it half built.
                var result = new List<ProcessModel>();
                if (actionMethods.IsValid())
                {
                    MethodInfo methode;
                    ProcessModel processModel;
                    ParameterInfo[] methodParams;
                    List<ProcessParameter> processParams;
                    string defValue;
                    IEnumerable<Attribute> attributes;
                    string attrString, route;
                    for (int i = 0; i < actionMethods.Count; i++)
                    {
                        methode = actionMethods[i];
                        route = null; attrString = null;
                        attributes = methode.GetCustomAttributes();
                        if (attributes.IsValid())
                        {
                            // Attribute type names lose the "Attribute" suffix, so
                            // HttpPostAttribute and RouteAttribute give "HttpPost,Route".
                            attrString = string.Join(",", attributes.Select(a => a.GetType().Name.Replace("Attribute", "")));
                            if (attrString.Contains("Route"))
                            {
                                // Attribute.TypeId defaults to the attribute's type, so its text
                                // is the full type name. Template is read by reflection, and if
                                // several route attributes match, the last one wins.
                                foreach (Attribute attr in attributes)
                                    if (attr.TypeId.ToString().Contains("RouteAttribute")) route = attr.GetType().GetProperty("Template").GetValue(attr).ToString();
                            }
                        }                        
                        // For namespace "App.Areas.Admin.Controllers" in assembly "App", ProArea
                        // is "Admin", and "HomeController" gives ProController "Home". Verbs are
                        // tested in the order GET, POST, DELETE, PUT, so "HttpPost,Route" gives
                        // "POST" and no verb attribute gives "".
                        processModel = new ProcessModel()
                        {
                            ApplicationID = Publics.AppID,
                            ProcessGroupID = 0,
                            ProLayer = proLayer,
                            ProArea = methode.DeclaringType.Namespace.Contains(".Areas.") ? methode.DeclaringType.Namespace.Replace(assembly.GetName().Name + ".Areas.", "").Replace(".Controllers", "") : null,
                            ProController = methode.DeclaringType.Name.Replace("Controller", ""),
                            ProAction = methode.Name,
                            ProMethode = attrString.IsValid() ? (attrString.Contains("HttpGet") ? "GET" : attrString.Contains("HttpPost") ? "POST" : attrString.Contains("HttpDelete") ? "DELETE" : attrString.Contains("HttpPut") ? "PUT" : "") : "",
                            ReturnType = methode.ReturnType.Name,
                            Attributes = attrString,
                            Route = route
                        };

                        methodParams = methode.GetParameters();
                        processParams = new List<ProcessParameter>();
                        if (methodParams.IsValid())
                        {
                            foreach (ParameterInfo param in methodParams)
                            {
                                // Parameters with no default, or with a null default, get an empty
                                // string as their default.
                                defValue = string.Empty;

                                if (param.HasDefaultValue && param.DefaultValue != null) defValue = param.DefaultValue.ToString();

                                processParams.Add(new ProcessParameter()
                                {
                                    Type = param.ParameterType.Name,
                                    Name = param.Name,
                                    IsOptional = param.IsOptional,
                                    DefaultValue = defValue
                                });
                            }
                            // Parameters is set only when the method takes parameters, so
                            // parameterless actions leave it at its initial value.
                            processModel.Parameters = processParams.ToJson();
                        }

                        result.Add(processModel);
                    }
                }
                availables = result;
            }
            catch (Exception) { throw; }

            return availables;
        }
    }
}
