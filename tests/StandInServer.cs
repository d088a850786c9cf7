using ApiServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace ZalvaRel.Tests;

/// The stand-in server on a free loopback port, started once; Api is pointed at it.
static class StandInServer
{
    static readonly Lazy<StandIn> Started = new(() =>
    {
        var app = StandIn.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
        app.StartAsync().GetAwaiter().GetResult();
        Api.BaseUrl = app.Urls.First() + "/";
        return app.Services.GetRequiredService<StandIn>();
    });

    public static StandIn State => Started.Value;

    /// Logs in as the login page does, reading the captcha the way the user would.
    public static async Task<User> Login(string username, string password)
    {
        var state = State;
        var (id, _) = await Api.Captcha();
        return await Api.Login(username, password, id, state.CaptchaCode(id)!);
    }

    public static async Task<(User User, string Token)> As(string username, string password)
    {
        var u = await Login(username, password);
        return (u, Api.Token);
    }
}
