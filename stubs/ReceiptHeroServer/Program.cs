// Stand-in for the ReceiptHero receipt service: POST /receipts takes a receipt from a caller that
// sends "Authorization: Token <key>" with the key this was started with (--ApiKey), prints it and
// answers 201.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace ReceiptHeroServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var apiKey = app.Configuration["ApiKey"];
            app.MapPost("/receipts", (HttpRequest request) => Receive(request, apiKey));
            app.Run();
        }

        private static async Task<IResult> Receive(HttpRequest request, string apiKey)
        {
            if (request.Headers.Authorization != "Token " + apiKey)
            {
                return Results.Unauthorized();
            }
            var json = await new StreamReader(request.Body).ReadToEndAsync();
            try
            {
                using (var receipt = JsonDocument.Parse(json))
                {
                    Console.WriteLine($"Receipt {receipt.RootElement.GetProperty("receiptNumber")}, totalPriceIncVAT {receipt.RootElement.GetProperty("totalPriceIncVAT")}:{json}");
                }
            }
            catch (JsonException)
            {
                return Results.BadRequest();
            }
            return Results.Created();
        }
    }
}
