/*
 * Hosts the controllers with a global exception filter whose flag is true only in the Development
 * environment.
 */
using Evvotor.AspNetCore.Filters;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers(options =>
    options.Filters.Add(new HttpResponseExceptionFilter(builder.Environment.IsDevelopment())));

var app = builder.Build();
app.MapControllers();
app.Run();
