// A stand-in for the remote JSON API that APIClient calls: it keeps JSON documents in memory,
// each under the request's X-Company header and path. It does not check X-Signature.
using System.Collections.Concurrent;

var documents = new ConcurrentDictionary<string, string>();
var app = WebApplication.Create(args);

app.Map("/{**path}", async (HttpContext context) =>
{
    var request = context.Request;
    var authorization = request.Headers.Authorization.ToString();
    if (string.IsNullOrEmpty(request.Headers["ocp-apim-subscription-key"]))
    {
        return Results.Json(new { message = "Missing ocp-apim-subscription-key" }, statusCode: 401);
    }
    if (!authorization.StartsWith("Bearer ") || authorization.Length == "Bearer ".Length)
    {
        return Results.Json(new { message = "Missing bearer token" }, statusCode: 401);
    }
    var key = request.Headers["X-Company"] + request.Path;
    if (HttpMethods.IsPost(request.Method) || HttpMethods.IsPut(request.Method))
    {
        var body = await new StreamReader(request.Body).ReadToEndAsync();
        documents[key] = body;
        return Results.Content(body, "application/json");
    }
    if (HttpMethods.IsGet(request.Method) && documents.TryGetValue(key, out var document))
    {
        return Results.Content(document, "application/json");
    }
    if (HttpMethods.IsDelete(request.Method) && documents.TryRemove(key, out _))
    {
        return Results.Ok();
    }
    return Results.Json(new { message = "No document at " + request.Path }, statusCode: 404);
});

app.Run();
