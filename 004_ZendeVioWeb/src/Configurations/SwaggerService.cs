/*
 * Configures Swagger generation with one API document, a Bearer header scheme required by default,
 * per-type schema ids and XML doc comments read from a file named after the running assembly. It
 * changes only the service collection; serving the UI or JSON is left to other setup.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using System;
using System.IO;
using System.Reflection;

namespace ZendeVio.Web.Configurations
{
    public static class SwaggerService
    {
        public static IServiceCollection AddSwaggerServices(this IServiceCollection services)
        {
            services.AddSwaggerGen(options =>
            {

                // The name "v1" is also the document's key, so any Swagger endpoint or UI setup
                // must use the same key.
                options.SwaggerDoc("v1", new OpenApiInfo { Version = "v1", Title = "ZendeVio Web Api", Description = "" });

                // An ApiKey-type scheme in the Authorization header, so the UI sends whatever text
                // the user enters in that header.
                options.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
                {
                    Description = "JWT Authorization header using the Bearer scheme.",
                    Type = SecuritySchemeType.ApiKey,
                    Name = "Authorization",
                    In = ParameterLocation.Header,
                    Scheme = "Bearer",
                    BearerFormat = "JWT",
                });

                // Refers to the scheme by its Id "Bearer", which applies the header to every
                // operation; the empty array means no scopes.
                options.AddSecurityRequirement(new OpenApiSecurityRequirement {
                   {
                     new OpenApiSecurityScheme
                     {
                       Reference = new OpenApiReference
                       {
                         Type = ReferenceType.SecurityScheme,
                         Id = "Bearer"
                       }
                      },
                      new string[] {}
                    }
                  });



                // Each schema id is the type name plus a new GUID, so two types with the same
                // short name never collide, but the ids change every time the schema is generated.
                options.CustomSchemaIds(x => $"{x.Name}_{Guid.NewGuid()}");


                var xmlFileName = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
                // The XML file must sit in the app's base directory; with controller comments off,
                // controller summaries are not used as tag descriptions.
                options.IncludeXmlComments(Path.Combine(AppContext.BaseDirectory, xmlFileName), includeControllerXmlComments: false);

            });


            return services;
        }
    }
}
