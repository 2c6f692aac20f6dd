// Stand-in for Swashbuckle (Swashbuckle.Core), which is not served here: answers a Swagger 2.0
// document built from Web API's ApiExplorer and a plain HTML page listing the operations.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Swashbuckle.Application
{
    /// <summary>
    /// Registers two Web API routes whose handler builds, on every request, a Swagger 2.0 document
    /// from the ApiExplorer. The docs route returns it as JSON when the version in the URL matches
    /// the one given to SingleApiVersion, and the UI route renders its operations as an HTML list.
    /// Unlike Swashbuckle, the UI is only swagger/ui/index, with no interactive swagger-ui assets.
    /// Every operation declares only a 200 response, body parameters get a bare object schema with
    /// no definitions, and the scheme is always http.
    /// </summary>
    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(
            this HttpConfiguration config, Action<SwaggerDocsConfig> configure)
        {
            var docsConfig = new SwaggerDocsConfig();
            configure?.Invoke(docsConfig);

            // Added after the attribute routes, so it answers whatever no attribute route matched.
            config.Routes.MapHttpRoute(
                "swagger_docs", "swagger/docs/{apiVersion}", null, null,
                new SwaggerHandler(config, docsConfig, false));
            return new SwaggerEnabledConfiguration(config, docsConfig);
        }
    }

    public class SwaggerDocsConfig
    {
        internal string Version { get; private set; } = "v1";

        internal string Title { get; private set; } = "API";

        public void SingleApiVersion(string version, string title)
        {
            Version = version;
            Title = title;
        }
    }

    public class SwaggerEnabledConfiguration
    {
        private readonly HttpConfiguration config;
        private readonly SwaggerDocsConfig docsConfig;

        internal SwaggerEnabledConfiguration(HttpConfiguration config, SwaggerDocsConfig docsConfig)
        {
            this.config = config;
            this.docsConfig = docsConfig;
        }

        /// <summary>
        /// Swashbuckle maps swagger/ui/{*assetPath} and serves the swagger-ui files there. This
        /// maps the single path swagger/ui/index, so any other UI path finds no route here.
        /// </summary>
        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure)
        {
            var uiConfig = new SwaggerUiConfig();
            configure?.Invoke(uiConfig);

            config.Routes.MapHttpRoute("swagger_ui", "swagger/ui/index", null, null, new SwaggerHandler(config, docsConfig, true));
        }
    }

    public class SwaggerUiConfig
    {
        // Nothing to store: the page has no validator badge.
        public void DisableValidator()
        {
        }
    }

    // Answers swagger/docs/{apiVersion} with the Swagger 2.0 document for the configured version,
    // or, for the UI, swagger/ui/index with a plain page listing every operation of that document.
    internal sealed class SwaggerHandler : HttpMessageHandler
    {
        private readonly HttpConfiguration config;
        private readonly SwaggerDocsConfig docsConfig;
        private readonly bool ui;

        public SwaggerHandler(HttpConfiguration config, SwaggerDocsConfig docsConfig, bool ui)
        {
            this.config = config;
            this.docsConfig = docsConfig;
            this.ui = ui;
        }

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            object apiVersion;
            request.GetRouteData().Values.TryGetValue("apiVersion", out apiVersion);
            if (!ui && !string.Equals(apiVersion as string, docsConfig.Version, StringComparison.Ordinal))
            {
                return Task.FromResult(request.CreateErrorResponse(
                    HttpStatusCode.NotFound, "Unknown API version: " + apiVersion));
            }

            JObject document = SwaggerDocument.Build(config, docsConfig, request.RequestUri.Authority);
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = ui
                    ? new StringContent(Page(document), Encoding.UTF8, "text/html")
                    : new StringContent(document.ToString(Formatting.Indented), Encoding.UTF8, "application/json")
            };
            return Task.FromResult(response);
        }

        private string Page(JObject document)
        {
            string title = WebUtility.HtmlEncode(docsConfig.Title + " " + docsConfig.Version);
            string docsUrl = WebUtility.HtmlEncode("/swagger/docs/" + Uri.EscapeDataString(docsConfig.Version));

            var html = new StringBuilder();
            html.AppendLine("<!DOCTYPE html>");
            html.AppendLine("<html>");
            html.AppendLine("<head><meta charset=\"utf-8\"><title>" + title + "</title></head>");
            html.AppendLine("<body>");
            html.AppendLine("<h1>" + title + "</h1>");
            html.AppendLine("<p><a href=\"" + docsUrl + "\">" + docsUrl + "</a></p>");
            html.AppendLine("<ul>");
            foreach (JProperty path in ((JObject)document["paths"]).Properties().OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                foreach (JProperty operation in ((JObject)path.Value).Properties())
                {
                    html.AppendLine("<li><code>" + operation.Name.ToUpperInvariant() + " "
                        + WebUtility.HtmlEncode(path.Name) + "</code></li>");
                }
            }
            html.AppendLine("</ul>");
            html.AppendLine("</body>");
            html.AppendLine("</html>");
            return html.ToString();
        }
    }

    internal static class SwaggerDocument
    {
        // "{id:min(1)}" -> "{id}", "{email?}" -> "{email}", "{*rest}" -> "{rest}".
        private static readonly Regex RouteParameter = new Regex(@"\{\*?([^}:?]+)[^}]*\}");

        public static JObject Build(HttpConfiguration config, SwaggerDocsConfig docsConfig, string host)
        {
            var paths = new JObject();
            foreach (ApiDescription api in config.Services.GetApiExplorer().ApiDescriptions)
            {
                string relativePath = api.RelativePath ?? "";
                int query = relativePath.IndexOf('?');
                if (query >= 0)
                {
                    relativePath = relativePath.Substring(0, query);
                }
                string path = "/" + RouteParameter.Replace(relativePath, "{$1}");

                // Path parameters keep the spelling of the template, which may differ in case
                // from the action's parameter name.
                var pathNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (Match match in RouteParameter.Matches(relativePath))
                {
                    pathNames[match.Groups[1].Value] = match.Groups[1].Value;
                }

                var parameters = new JArray();
                foreach (ApiParameterDescription parameter in api.ParameterDescriptions)
                {
                    parameters.Add(BuildParameter(parameter, pathNames));
                }

                string controller = api.ActionDescriptor.ControllerDescriptor.ControllerName;
                var operation = new JObject
                {
                    ["tags"] = new JArray(controller),
                    ["operationId"] = controller + "_" + api.ActionDescriptor.ActionName,
                    ["consumes"] = new JArray("application/json"),
                    ["produces"] = new JArray("application/json"),
                    ["parameters"] = parameters,
                    ["responses"] = new JObject { ["200"] = new JObject { ["description"] = "OK" } }
                };

                var pathItem = paths[path] as JObject;
                if (pathItem == null)
                {
                    pathItem = new JObject();
                    paths[path] = pathItem;
                }
                pathItem[api.HttpMethod.Method.ToLowerInvariant()] = operation;
            }

            return new JObject
            {
                ["swagger"] = "2.0",
                ["info"] = new JObject { ["title"] = docsConfig.Title, ["version"] = docsConfig.Version },
                ["host"] = host,
                ["basePath"] = "/",
                ["schemes"] = new JArray("http"),
                ["paths"] = paths
            };
        }

        private static JObject BuildParameter(ApiParameterDescription parameter, Dictionary<string, string> pathNames)
        {
            bool optional = parameter.ParameterDescriptor != null && parameter.ParameterDescriptor.IsOptional;
            if (parameter.Source == ApiParameterSource.FromBody)
            {
                return new JObject
                {
                    ["name"] = parameter.Name,
                    ["in"] = "body",
                    ["required"] = !optional,
                    ["schema"] = new JObject { ["type"] = "object" }
                };
            }

            string pathName;
            bool inPath = pathNames.TryGetValue(parameter.Name, out pathName);
            var result = new JObject
            {
                ["name"] = inPath ? pathName : parameter.Name,
                ["in"] = inPath ? "path" : "query",
                // Swagger 2.0 requires path parameters to be marked required.
                ["required"] = inPath || !optional
            };

            Type type = parameter.ParameterDescriptor?.ParameterType ?? typeof(string);
            type = Nullable.GetUnderlyingType(type) ?? type;
            string format;
            result["type"] = SimpleType(type, out format);
            if (format != null)
            {
                result["format"] = format;
            }
            return result;
        }

        /// <summary>
        /// Only int and long become integer and bool becomes boolean; any other type, including
        /// enums, floating-point numbers and decimals, is described as a string. Swashbuckle maps
        /// those to their own JSON schema types. For example, a double parameter comes out as type
        /// string with no format.
        /// </summary>
        private static string SimpleType(Type type, out string format)
        {
            format = type == typeof(int) ? "int32" : type == typeof(long) ? "int64" : type == typeof(DateTime) ? "date-time" : null;
            return type == typeof(int) || type == typeof(long) ? "integer" : type == typeof(bool) ? "boolean" : "string";
        }
    }
}
