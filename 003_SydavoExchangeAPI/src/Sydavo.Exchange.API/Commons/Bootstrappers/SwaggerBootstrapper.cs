/*
 * Registers and serves OpenAPI documentation for the API. AddSydavoSwagger sets up one document
 * named by the configured version, with a bearer JWT scheme required on every operation and tags
 * taken from groups or controllers. UseSydavoSwagger then exposes the JSON and a UI that points at
 * that same version path. Both read the same ApiConfiguration, which keeps the document name and
 * the UI endpoint in step.
 */
using Sydavo.Dtos.Commons;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Sydavo.Exchange.API.Commons.Bootstrappers;

public static class SwaggerBootstrapper
{
    public static IServiceCollection AddSydavoSwagger(this IServiceCollection services,
        ApiConfiguration apiConfiguration)
    {
        // The match is exact and case-sensitive; an unset variable gives null, which the
        // comparison turns into false instead of throwing.
        var isDevelopment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
                                       ?.Equals("Development") == true;
        var token = "";

        services.AddSwaggerGen(opt =>
        {
            opt.SwaggerDoc(apiConfiguration.ApiVersion, new OpenApiInfo()
            {
                Title = apiConfiguration.ApiName,
                Version = apiConfiguration.ApiVersion,
                Description = isDevelopment ? "token\n" + token : "",
            });
            opt.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
            {
                In = ParameterLocation.Header,
                Description = "Please enter token",
                Name = "Authorization",
                Type = SecuritySchemeType.Http,
                BearerFormat = "JWT",
                Scheme = JwtBearerDefaults.AuthenticationScheme.ToLower()
            });
            // Applying the scheme globally makes the UI send the Authorization header on every
            // call; the empty array means no scopes.
            opt.AddSecurityRequirement(new OpenApiSecurityRequirement()
            {
                {
                    new OpenApiSecurityScheme
                    {
                        Reference = new OpenApiReference
                        {
                            Type = ReferenceType.SecurityScheme,
                            Id = "Bearer"
                        }
                    },
                    new string[] { }
                }
            });

            if (isDevelopment)
            {
                // The file is read only in Development, so it has to be present in the output
                // directory there.
                var xmlFile = Path.Combine(AppContext.BaseDirectory, "Sydavo.Exchange.API.xml");
                opt.IncludeXmlComments(xmlFile);
            }

            opt.TagActionsBy(api =>
            {
                // An explicit group name wins as the tag; otherwise the controller name is used,
                // so OrdersController is tagged "Orders".
                if (api.GroupName != null)
                {
                    return new[]
                    {
                        api.GroupName
                    };
                }

                // An endpoint with neither a group name nor a controller has no tag source, so
                // generation fails here.
                if (api.ActionDescriptor is not ControllerActionDescriptor controllerActionDescriptor)
                {
                    throw new InvalidOperationException("Unable to determine tag for endpoint.");
                }

                return new[]
                {
                    controllerActionDescriptor.ControllerName
                };
            });
            // Every action goes into every document whatever its group name, so groups only affect
            // tags.
            opt.DocInclusionPredicate((name, api) => true);
        });
        return services;
    }

    public static WebApplication UseSydavoSwagger(this WebApplication app, ApiConfiguration apiConfiguration)
    {
        app.UseSwagger();
        app.UseSwaggerUI(oSwaggerUiOptions =>
        {
            // This path has to match the /swagger/{documentName}/swagger.json route, where the
            // document name is the ApiVersion registered in SwaggerDoc.
            oSwaggerUiOptions.SwaggerEndpoint("/swagger/" + apiConfiguration.ApiVersion + "/swagger.json",
                apiConfiguration.ApiName + " " + apiConfiguration.ApiVersion);
            oSwaggerUiOptions.DocExpansion(Swashbuckle.AspNetCore.SwaggerUI.DocExpansion.None);
        });

        return app;
    }
}
