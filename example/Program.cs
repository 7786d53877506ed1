/*
 * Runs one create, replace, read and delete cycle against the API whose base URL is the first
 * argument, printing each response body. It then reads the deleted item again, expecting an
 * APIClientException, and prints that exception's status code and message.
 */
using System;
using APIClientLibrary;

var client = new APIClient
{
    BaseUrl = args[0],
    SubscriptionKey = "example-subscription-key",
    AccessToken = "example-access-token",
    SiteID = "site-1",
    CompanyID = "company-1",
    ApplicationToken = "example-application-token",
    SigningKey = "example-signing-key",
};

Console.WriteLine("POST:   " + client.Post("items/1", "{\"name\":\"widget\",\"count\":1}"));
Console.WriteLine("PUT:    " + client.Put("items/1", "{\"name\":\"widget\",\"count\":2}"));
Console.WriteLine("GET:    " + client.Get("items/1"));
Console.WriteLine("DELETE: " + client.Delete("items/1"));
try
{
    client.Get("items/1");
}
catch (APIClientException e)
{
    Console.WriteLine("GET:    " + (int)e.StatusCode + " " + e.Message);
}
