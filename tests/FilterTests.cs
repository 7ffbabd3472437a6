/*
 * Integration tests start the example Program in memory through WebApplicationFactory and check
 * the JSON rewriter and the exception filter end to end. One test instead drives the rewriter
 * attribute directly against a hand-built result context. RulesController gives the rewriter a
 * fixed JSON body under any content type the caller picks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Evvotor.AspNetCore.Filters;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evvotor.AspNetCore.Tests {
    [JsonResultRewriter]
    public class RulesController : Controller {
        [HttpGet("/rules")]
        public IActionResult Get(string type) {
            // The timestamp carries a +01:00 offset, so a rewrite to UTC shows as 09:00Z; the type
            // argument becomes the response content type as given.
            return Content("{ \"at\" : \"2020-01-01T10:00:00+01:00\" }", type);
        }
    }

    public class FilterTests : IClassFixture<WebApplicationFactory<Program>> {
        private readonly WebApplicationFactory<Program> factory;

        public FilterTests(WebApplicationFactory<Program> factory) {
            this.factory = factory;
        }

        [Fact]
        public async Task RewriterSendsUtcIsoDatesOrUnixSecondsOnRequest() {
            var client = factory.CreateClient();
            // placed has no offset and shipped has +02:00; the expected reply stamps placed as UTC
            // without shifting it and moves shipped to 08:30Z.
            var order = "{\"id\":1,\"placed\":\"1960-05-01T10:00:00\",\"shipped\":\"2026-12-13T10:30:00+02:00\"}";
            var posted = await client.PostAsync("/orders", new StringContent(order, Encoding.UTF8, "application/json"));
            Assert.Equal("application/json; charset=utf-8", posted.Content.Headers.ContentType.ToString());
            Assert.Equal("{\"id\":1,\"placed\":\"1960-05-01T10:00:00Z\",\"shipped\":\"2026-12-13T08:30:00Z\"}",
                await posted.Content.ReadAsStringAsync());

            var request = new HttpRequestMessage(HttpMethod.Get, "/orders/1");
            // With DateFormat UNIX the same order comes back as seconds: the 1960 date reads as 0,
            // and 2026-12-13T08:30Z is 20800 days plus 8.5 hours, 1797150600.
            request.Headers.Add("DateFormat", "UNIX");
            var unix = await client.SendAsync(request);
            Assert.Equal("{\"id\":1,\"placed\":0,\"shipped\":1797150600}", await unix.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ExceptionFilterAnswers500WithMessageAndStackOnlyInDevelopment() {
            // In Production the filter is built with false, so the body holds only the message;
            // the factory's default environment is Development, where a stack is added.
            var production = factory.WithWebHostBuilder(builder => builder.UseEnvironment("Production")).CreateClient();
            // Id 404 is never posted, so the dictionary indexer throws KeyNotFoundException.
            var reply = await production.GetAsync("/orders/404");
            Assert.Equal(HttpStatusCode.InternalServerError, reply.StatusCode);
            Assert.Equal("{\"message\":\"The given key '404' was not present in the dictionary.\"}",
                await reply.Content.ReadAsStringAsync());

            var development = await factory.CreateClient().GetAsync("/orders/404");
            var value = JObject.Parse(await development.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.InternalServerError, development.StatusCode);
            Assert.Equal("The given key '404' was not present in the dictionary.", (string)value["message"]);
            Assert.Contains("OrdersController.Get", (string)value["stack"]);
        }

        /// <summary>
        /// Non-JSON content passes through untouched; a JSON type without a charset gains utf-8,
        /// while a given UTF-8 charset keeps its casing, and both JSON bodies come back compacted
        /// and shifted to UTC.
        /// </summary>
        [Theory]
        [InlineData("text/plain", "text/plain", "{ \"at\" : \"2020-01-01T10:00:00+01:00\" }")]
        [InlineData("application/json;", "application/json; charset=utf-8", "{\"at\":\"2020-01-01T09:00:00Z\"}")]
        [InlineData("application/json; charset=UTF-8", "application/json; charset=UTF-8", "{\"at\":\"2020-01-01T09:00:00Z\"}")]
        public async Task RewriterTouchesOnlyJsonAndKeepsAGivenCharset(string type, string expectedType, string expectedBody) {
            // AddApplicationPart registers the test assembly so RulesController is routed beside
            // the example controller.
            var client = factory.WithWebHostBuilder(builder => builder.ConfigureServices(services =>
                services.AddControllers().AddApplicationPart(typeof(RulesController).Assembly))).CreateClient();
            var reply = await client.GetAsync("/rules?type=" + Uri.EscapeDataString(type));
            Assert.Equal(expectedType, reply.Content.Headers.ContentType.ToString());
            Assert.Equal(expectedBody, await reply.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task RewriterRewritesAReadableBodyInPlace() {
            var http = new DefaultHttpContext();
            var body = new MemoryStream();
            http.Response.Body = body;
            // No server runs here: the response body is a readable MemoryStream, so the attribute
            // has to rewrite what the next delegate wrote into that same stream.
            var context = new ResultExecutingContext(new ActionContext(http, new RouteData(), new ActionDescriptor()),
                new List<IFilterMetadata>(), new EmptyResult(), null);
            // The delegate stands in for result execution, setting the content type and writing
            // raw JSON before returning the executed context.
            await new JsonResultRewriterAttribute().OnResultExecutionAsync(context, async () => {
                http.Response.ContentType = "application/json";
                await http.Response.WriteAsync("{ \"at\" : \"2020-01-01T10:00:00+01:00\" }");
                return new ResultExecutedContext(context, context.Filters, context.Result, null);
            });
            Assert.Equal("application/json; charset=utf-8", http.Response.ContentType);
            Assert.Equal("{\"at\":\"2020-01-01T09:00:00Z\"}", Encoding.UTF8.GetString(body.ToArray()));
        }
    }
}
