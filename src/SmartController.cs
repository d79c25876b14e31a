/*
 * A base MVC controller that captures the client details of the request, the current credential
 * and a logger when it is constructed. It also offers helpers for model-state error text and for
 * building URLs. Both constructors take the context and the credential from the injected
 * ISmartHttpContext. When a context exists, they read the IP, user agent and referer and build a
 * default log model from these and the credential; the SLogger then receives that model. All
 * SetURL overloads funnel into one method, which chooses between area routing and a plain action
 * URL.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using SmartLibrary.Extensions;
using SmartLibrary.Logger;
using SmartLibrary.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SmartLibrary.NetCore
{
    /// <summary>
    /// Applies SAuthorize with IsSmart and declares application/json as the produced content type.
    /// </summary>
    [SAuthorize(IsSmart = true)]
    [Produces("application/json")]
    public class SmartController : Controller
    {
        /// <summary>
        /// ip, agent and referer stay null when the injected context is null.
        /// </summary>
        protected readonly string ip;
        protected readonly string agent;
        protected readonly string referer;
        protected readonly SLogger log;
        protected readonly Microsoft.AspNetCore.Http.HttpContext httpContext;
        protected readonly ISmartCredential Credential;
        /// <summary>
        /// Stays null without a context, in which case the logger is created without a default log
        /// model.
        /// </summary>
        private readonly LogModel defaultLogModel;

        #region Yerel İşlevsellik

        /// <summary>
        /// Joins with ", " by default, so two errors give "[A] x, [B] y".
        /// </summary>
        protected string ModelStateErrors(ModelStateDictionary modelState, string brackets = ", ")
        => string.Join(brackets, ModelStateErrorsAsArray(modelState));

        /// <summary>
        /// Each error becomes "[key] message"; for example, key Title with message Required gives
        /// "[Title] Required". With no errors, a single Result.AnError entry is returned instead of
        /// an empty array.
        /// </summary>
        protected string[] ModelStateErrorsAsArray(ModelStateDictionary modelState)
        {
            List<string> result = new List<string>();
            foreach (var state in modelState)
                foreach (var err in state.Value.Errors)
                    result.Add($"[{state.Key}] {err.ErrorMessage}");
            return result.IsValid() ? result.ToArray() : new string[] { Result.AnError };
        }

        protected string RequestUrl() => ContextHelper.GetRequestUrl(httpContext);
        protected string SetURL() => SetURL("Index", "Home", null, null);
        /// <summary>
        /// With self set to true, the controller name comes from the caller's source file name
        /// through CallerFilePath, so BooksController.cs becomes Books. With self set to false, the
        /// controller passed on is null.
        /// </summary>
        protected string SetURL(string action, bool self = true, [CallerFilePath] string file = "") => SetURL(action, self ? Path.GetFileName(file).Replace("Controller", "").Replace(".cs", "") : null, null, null);
        protected string SetURL(string action, object obj, bool self = true, [CallerFilePath] string file = "") => SetURL(action, self ? Path.GetFileName(file).Replace("Controller", "").Replace(".cs", "") : null, null, obj);
        protected string SetURL(string action, string controller) => SetURL(action, controller, null, null);
        protected string SetURL(string action, string controller, object obj) => SetURL(action, controller, null, obj);
        protected string SetURL(string action, string controller, string area) => SetURL(action, controller, area, null);

        /// <summary>
        /// Only a valid area uses the route named "areas", so a route with that name must exist.
        /// Each public property of obj is added as a route value; a property named area, controller
        /// or action makes Add throw on the duplicate key. Without an area, Url.Action builds the
        /// URL. Both paths pass the request scheme, which yields absolute URLs.
        /// </summary>
        protected string SetURL(string action, string controller, string area, object obj)
        {
            if (area.IsValid())
            {
                RouteValueDictionary values = new RouteValueDictionary
                {
                    { "area", area },
                    { "controller", controller },
                    { "action", action },
                };
                if (obj != null)
                {
                    PropertyInfo[] info = obj.GetType().GetProperties();
                    foreach (PropertyInfo prop in info)
                        values.Add(prop.Name, obj.GetType().GetProperty(prop.Name).GetValue(obj));
                }
                return Url.RouteUrl("areas", values, Request.Scheme);
            }
            else return Url.Action(action, controller, obj, Request.Scheme);

        }

        #endregion

        #region Yapıcı İşlevsellik

        /// <summary>
        /// A null context leaves the client fields and the default log model null, but the logger
        /// is still created.
        /// </summary>
        public SmartController(ISmartHttpContext smartHttp)
        {
            this.httpContext = smartHttp.Context;
            this.Credential = smartHttp.Credential;
            if (this.httpContext != null)
            {
                ip = ContextHelper.GetIP(httpContext);
                agent = ContextHelper.GetAgent(httpContext);
                referer = ContextHelper.GetReferer(httpContext);
                defaultLogModel = InitDefaultLogModel();
            }
            if (log == null) log = new SLogger(GetLogDefinition(null), defaultLogModel);
        }

        public SmartController(ISmartHttpContext smartHttp, string logDefinition)
        {
            this.httpContext = smartHttp.Context;
            this.Credential = smartHttp.Credential;
            if (this.httpContext != null)
            {
                ip = ContextHelper.GetIP(httpContext);
                agent = ContextHelper.GetAgent(httpContext);
                referer = ContextHelper.GetReferer(httpContext);
                defaultLogModel = InitDefaultLogModel();
            }
            if (log == null) log = new SLogger(GetLogDefinition(logDefinition), defaultLogModel);
        }

        /// <summary>
        /// Credential must not be null here, because its ID and DisplayName are read directly.
        /// </summary>
        private LogModel InitDefaultLogModel()
        {
            return new LogModel
            {
                IPAddress = ip,
                UserId = Credential.ID,
                UserParams = Credential.DisplayName,
                UserAgent = agent,
            };
        }

        private string GetLogDefinition(string logDefinition)
        {
            // Without an explicit definition the lower-cased controller route value is used; with no
            // context or no controller route value the definition stays null.
            return logDefinition.IsValid() ? logDefinition : httpContext?.Request.RouteValues["controller"]?.ToString().ToLower().Replace("controller", "");
        }

        #endregion

    }
}
