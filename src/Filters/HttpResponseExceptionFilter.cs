/*
 * Turns an exception thrown by a controller action into a JSON 500 response. The response carries
 * the exception message, plus its stack trace when the constructor flag is set, and the exception
 * is marked handled so it does not propagate further.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Net.Http.Headers;

namespace Evvotor.AspNetCore.Filters {
    public class HttpResponseExceptionFilter : IActionFilter, IOrderedFilter {

        /// <summary>
        /// A high Order runs this filter's OnActionExecuted before those of lower-ordered action
        /// filters, so it sees the action's exception first.
        /// </summary>
        public int Order { get; } = int.MaxValue - 10;
        
        private readonly bool includeStackTrace;
        
        public HttpResponseExceptionFilter(bool includeStackTrace) {
          this.includeStackTrace = includeStackTrace;
        }
        
        public void OnActionExecuting(ActionExecutingContext context) { }

        public void OnActionExecuted(ActionExecutedContext context) {
            if (context.Exception == null) return;
            
            object value;
            if (includeStackTrace) {
                value = new {
                  message = context.Exception.Message,
                  stack = context.Exception.StackTrace 
                };
            }
            else {
                value = new {
                    message = context.Exception.Message
                };
            }
            
            var objectResult = new ObjectResult(value) { StatusCode = StatusCodes.Status500InternalServerError };
            objectResult.ContentTypes.Add(new MediaTypeHeaderValue("application/json"));
            
            context.Result = objectResult;
            // Without this flag the framework would rethrow the exception and discard the result
            // set just above.
            context.ExceptionHandled = true;
        }
    }
}
