/*
 * Supplies example JSON values for request models in the generated Swagger document. Swashbuckle
 * calls Apply once for each schema it generates. The method compares the schema's CLR type exactly
 * against four model types and replaces schema.Example on a match, leaving every other schema
 * unchanged. Item examples come from two helpers that build a fresh object on each call and add a
 * price only when asked, so the same pizza and cola lines appear in every example, priced or not.
 */
using System;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace PosPrinterService
{
    /// <summary>
    /// Concrete example for every request DTO. Without this Swagger only
    /// renders the type name ("string", "number") or a recursive "..."
    /// placeholder, which made the request body look impossible to work out.
    /// </summary>
    public class PosSwaggerExamplesFilter : ISchemaFilter
    {
        /// <summary>
        /// The comparison is by exact type equality, so types derived from these models get no
        /// example.
        /// </summary>
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            if (context.Type == typeof(Models.OrderItem))
            {
                // The standalone item schema is shown with its price of 250.
                schema.Example = PizzaItem(withPrice: true);
            }
            else if (context.Type == typeof(Models.MarkicaRequest))
            {
                // Items in this example are built without a price key.
                schema.Example = new OpenApiObject
                {
                    ["tableNumber"] = new OpenApiString("5"),
                    ["waiter"]      = new OpenApiString("Марија"),
                    ["orderNumber"] = new OpenApiString("128"),
                    ["items"] = new OpenApiArray { PizzaItem(false), ColaItem(false) },
                    ["note"]        = new OpenApiString("Брзо, гости чекаат"),
                };
            }
            else if (context.Type == typeof(Models.ProsmetkaRequest))
            {
                // The priced items here add up to 2 × 250 + 1 × 90 = 590.
                schema.Example = new OpenApiObject
                {
                    ["tableNumber"] = new OpenApiString("5"),
                    ["waiter"]      = new OpenApiString("Марија"),
                    ["items"] = new OpenApiArray { PizzaItem(true), ColaItem(true) },
                    ["discount"]    = new OpenApiDouble(20),
                    ["note"]        = new OpenApiString("Со попуст за редовен гостин"),
                };
            }
            else if (context.Type == typeof(Models.RazdolziRequest))
            {
                // Both dates come from DateTime.Today when the schema is generated and are
                // formatted as yyyy-MM-dd. The figures agree with each other: 4 × 250 = 1000
                // matches kitchenTotal, 6 × 90 = 540 matches barTotal, and their sum of 1540
                // equals both cashTotal and total.
                schema.Example = new OpenApiObject
                {
                    ["waiter"]        = new OpenApiString("Марија"),
                    ["from"]          = new OpenApiString(DateTime.Today.ToString("yyyy-MM-dd")),
                    ["to"]            = new OpenApiString(DateTime.Today.ToString("yyyy-MM-dd")),
                    ["items"] = new OpenApiArray
                    {
                        new OpenApiObject { ["name"] = new OpenApiString("Пица Маргарита"), ["qty"] = new OpenApiDouble(4), ["amount"] = new OpenApiDouble(1000) },
                        new OpenApiObject { ["name"] = new OpenApiString("Кока Кола 0.5л"),  ["qty"] = new OpenApiDouble(6), ["amount"] = new OpenApiDouble(540) },
                    },
                    ["kitchenTotal"]   = new OpenApiDouble(1000),
                    ["barTotal"]       = new OpenApiDouble(540),
                    ["markici"]        = new OpenApiInteger(5),
                    ["receiptCount"]   = new OpenApiInteger(3),
                    ["presmetkaCount"] = new OpenApiInteger(1),
                    ["cashTotal"]      = new OpenApiDouble(1540),
                    ["cardTotal"]      = new OpenApiDouble(0),
                    ["total"]          = new OpenApiDouble(1540),
                };
            }
        }

        private static OpenApiObject PizzaItem(bool withPrice)
        {
            var o = new OpenApiObject
            {
                ["name"] = new OpenApiString("Пица Маргарита"),
                ["qty"]  = new OpenApiDouble(2),
                ["note"] = new OpenApiString("без сирење"),
            };
            // The price is added after construction, so unpriced examples leave the key out rather
            // than showing zero.
            if (withPrice) o["price"] = new OpenApiDouble(250);
            return o;
        }

        private static OpenApiObject ColaItem(bool withPrice)
        {
            var o = new OpenApiObject
            {
                ["name"] = new OpenApiString("Кока Кола 0.5л"),
                ["qty"]  = new OpenApiDouble(1),
            };
            // This 90 is the price behind the 540 amount (6 × 90) in the other example.
            if (withPrice) o["price"] = new OpenApiDouble(90);
            return o;
        }
    }
}
