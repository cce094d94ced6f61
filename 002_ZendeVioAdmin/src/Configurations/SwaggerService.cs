/*
 * Configures the Swagger generator for the admin API: one "v1" document, a Bearer header scheme
 * required on every operation so the UI offers an Authorize box, a distinct schema id per type,
 * and summaries read from the assembly's XML documentation file.
 */
using Microsoft.OpenApi.Models;

namespace ZendeVio.Admin.Configurations
{
    public static class SwaggerService
    {
        public static IServiceCollection AddSwaggerServices(this IServiceCollection services)
        {
            services.AddSwaggerGen(options =>
            {
                options.SwaggerDoc("v1", new OpenApiInfo { Version = "v1", Title = "ZendeVio Admin Api", Description = "" });
                options.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
                {
                    Name = "Authorization",
                    In = ParameterLocation.Header,
                    Type = SecuritySchemeType.ApiKey,
                    Scheme = "Bearer",
                    BearerFormat = "JWT",
                    Description = "JWT Authorization header using the Bearer scheme."
                });
                // The requirement points at the definition by Id, so "Bearer" here must match the
                // name given to AddSecurityDefinition; the empty array means no scopes.
                options.AddSecurityRequirement(new OpenApiSecurityRequirement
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
                        new string[] {}
                    }
                });
                // Appending a new GUID, e.g. Query_<guid>, keeps classes with the same short name
                // in different namespaces from clashing; the ids differ on every generation.
                options.CustomSchemaIds(x => $"{x.Name}_{Guid.NewGuid()}");

                // The XML file is named after the executing assembly and read from the output
                // folder; controller-level summaries are left out.
                var xmlFile = $"{System.Reflection.Assembly.GetExecutingAssembly().GetName().Name}.xml";
                options.IncludeXmlComments(Path.Combine(AppContext.BaseDirectory, xmlFile), includeControllerXmlComments: false);
            });

            return services;
        }
    }
}
