/*
 * Keeps orders in memory and serves them over HTTP, with the JSON rewriter attribute applied to
 * every action.
 */
using System;
using System.Collections.Concurrent;
using Evvotor.AspNetCore.Filters;
using Microsoft.AspNetCore.Mvc;

namespace Example {
    public record Order(int Id, DateTime Placed, DateTimeOffset Shipped);

    [JsonResultRewriter]
    public class OrdersController : Controller {
        /// <summary>
        /// Static, so every request and controller instance shares one store for the life of the
        /// process.
        /// </summary>
        private static readonly ConcurrentDictionary<int, Order> orders = new ConcurrentDictionary<int, Order>();

        [HttpPost("/orders")]
        public Order Post([FromBody] Order order) {
            // A repeated id overwrites the stored order instead of failing.
            orders[order.Id] = order;
            return order;
        }

        // An unknown id throws, and HttpResponseExceptionFilter answers 500 with the message.
        [HttpGet("/orders/{id}")]
        public Order Get(int id) {
            return orders[id];
        }
    }
}
