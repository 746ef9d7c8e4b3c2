/*
 * Fills in Swagger example payloads: Swashbuckle calls Apply for each schema it generates, Apply
 * matches context.Type against ReceiptItem, PrintReceiptRequest and StornoRequest and sets
 * schema.Example for those three, and other schemas are left unchanged. The request examples reuse
 * the two item helpers.
 */
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace FiscalPrinterService
{
    /// <summary>
    /// Supplies example values for the receipt item, print and storno request
    /// schemas, so Swagger UI's "try it out" opens pre-populated with them.
    /// </summary>
    public class FiscalSwaggerExamplesFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            if (context.Type == typeof(ReceiptItem))
            {
                schema.Example = EspressoItem();
                return;
            }
            if (context.Type == typeof(PrintReceiptRequest))
            {
                // Two items of 60 give the Amount 120 with Discount 0, so the example passes the
                // print action's checks; keys are camelCase as ASP.NET Core's default JSON naming
                // expects.
                schema.Example = new OpenApiObject
                {
                    ["items"] = new OpenApiArray { EspressoItem(), CroissantItem() },
                    ["discount"] = new OpenApiDouble(0),
                    ["amount"] = new OpenApiDouble(120),
                    ["paymentType"] = new OpenApiString("P"),
                    ["operatorCode"] = new OpenApiInteger(1),
                    ["operatorPassword"] = new OpenApiString("000000"),
                    ["tillNumber"] = new OpenApiInteger(1)
                };
                return;
            }
            if (context.Type == typeof(StornoRequest))
            {
                // One Espresso at 60 times quantity 1 matches Amount 60, and receiptNumber and
                // items are non-empty as the storno action requires.
                schema.Example = new OpenApiObject
                {
                    ["receiptNumber"] = new OpenApiString("0001234"),
                    ["items"] = new OpenApiArray { EspressoItem() },
                    ["amount"] = new OpenApiDouble(60),
                    ["paymentType"] = new OpenApiString("P"),
                    ["operatorCode"] = new OpenApiInteger(1),
                    ["operatorPassword"] = new OpenApiString("000000"),
                    ["tillNumber"] = new OpenApiInteger(1)
                };
            }
        }

        /// <summary>
        /// Builds a new OpenApiObject on every call, so each example gets its own node instead of
        /// sharing one instance.
        /// </summary>
        private static OpenApiObject EspressoItem() => new()
        {
            ["name"] = new OpenApiString("Espresso"),
            ["price"] = new OpenApiDouble(60),
            ["quantity"] = new OpenApiDouble(1),
            ["taxCode"] = new OpenApiString("А"),
            ["isMacedonianProduct"] = new OpenApiBoolean(false)
        };

        private static OpenApiObject CroissantItem() => new()
        {
            ["name"] = new OpenApiString("Croissant"),
            ["price"] = new OpenApiDouble(60),
            ["quantity"] = new OpenApiDouble(1),
            ["taxCode"] = new OpenApiString("А"),
            ["isMacedonianProduct"] = new OpenApiBoolean(false)
        };
    }
}
