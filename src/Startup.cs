/*
 * Configures the OWIN-hosted Web API with attribute-routed controllers, a custom exception filter,
 * JSON-only formatting, and Swagger docs with its UI.
 */
using System.Net.Http.Formatting;
using System.Web.Http;
using Newtonsoft.Json;
using Owin;
using rdrd.Tools;
using zenmerio.rdr.common;
using Swashbuckle.Application;

namespace rdrd
{
	public class Startup
	{
		public void Configuration(IAppBuilder appBuilder)
		{
			var config = new HttpConfiguration();

			config.Filters.Add(new CustomExceptionFilterAttribute());
			
			config.Formatters.JsonFormatter.SerializerSettings = Helper.GetJsonSerializerSettings;

			config.MapHttpAttributeRoutes();

			
			// These changes come after the assignment, so they apply to the settings object taken
			// from Helper.GetJsonSerializerSettings. TypeNameHandling None keeps type names out of
			// the JSON.
			config.Formatters.JsonFormatter.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
			config.Formatters.JsonFormatter.SerializerSettings.TypeNameHandling = TypeNameHandling.None;
			// With the XML formatter removed, JSON is the only response format.
			config.Formatters.Remove(config.Formatters.XmlFormatter);


			config.EnableSwagger(c => c.SingleApiVersion("v1", "RDR Integrated API"))
			.EnableSwaggerUi(c => c.DisableValidator());

			appBuilder.UseWebApi(config);
		}

	}
}
