/*
 * Configures and starts the web host. It loads two module settings files, registers the Identity
 * and Chats modules, CORS, named fixed-window rate limits, JWT bearer authentication and SignalR,
 * and then builds the request pipeline. A request passes forwarded-header handling, a
 * security-header middleware, rate limiting, upload static files, CORS, authentication and
 * authorization before it reaches controllers, the OpenAPI document, a debug route or the /chats
 * hub. Order matters in two ways: services must be registered before Build, and middleware runs in
 * the order it is added. CustomUserIdProvider ties SignalR user targeting to the internal id
 * claim.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.FileProviders;
using System.Text;
using System.Net.Mime;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Vortex.Host;
using Vortex.Host.Extensions;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Mvc;
using Vortex.Modules.Chats;
using Vortex.Modules.Chats.Infrastructure.SignalR;
using Vortex.Shared.Kernel;
using Vortex.SignalR.Groups;
using Vortex.SignalR.Connections;
using Vortex.SignalR.Security;

var builder = WebApplication.CreateBuilder(args);

// Both files are required, so startup throws if either is missing. Keys in the later file override
// matching keys in the earlier file and in the default sources.
builder.Configuration
    .AddJsonFile("Modules/Identity/Application/appsettings.Identity.json", optional: false)
    .AddJsonFile("Modules/Chats/Application/appsettings.Chats.json", optional: false);

// The module registrations receive the merged configuration, which already includes the two module
// settings files.
builder.Services
    .AddIdentityModule(builder.Configuration)
    .AddChatsModule(builder.Configuration);

builder.Services.AddHttpContextAccessor();

builder.Services.AddScoped<ACSync>();

builder.Services.AddOpenApi();
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddControllers();
// Only one of these two policies is applied, chosen by environment further down.
builder.Services.AddCors(options =>
{
    options.AddPolicy("prod-cors", policy =>
    {
        policy.WithOrigins("https://chat-app.example")
            .AllowAnyMethod()
            .AllowAnyHeader();
    });

    options.AddPolicy("dev-cors", policy =>
    {
        // If the Dev_Origins section is missing, Get returns null and the single local default
        // origin is used instead.
        policy.WithOrigins(builder.Configuration.GetSection("Dev_Origins").Get<string[]>() ?? ["http://localhost:5173"])
            .AllowAnyHeader()
            .AllowAnyMethod();
    });
});

// Each named policy applies only to endpoints that opt into it by that name. AddFixedWindowLimiter
// keeps one counter per policy, shared by every caller of that policy rather than counted per
// user. Rejected requests get the middleware's default status, 503, because RejectionStatusCode is
// not set.
builder.Services.AddRateLimiter(options =>
{
    options.AddFixedWindowLimiter("global", opt =>
    {
        opt.PermitLimit = 100;
        opt.Window = TimeSpan.FromMinutes(1);
        // A QueueLimit of 0 rejects the 101st request in a minute at once instead of making it
        // wait.
        opt.QueueLimit = 0;
    });

    options.AddFixedWindowLimiter("file-upload", opt =>
    {
        opt.PermitLimit = 100;
        opt.Window = TimeSpan.FromMinutes(1);
        opt.QueueLimit = 0;
    });

    options.AddFixedWindowLimiter("upload-file-group-key", opt =>
    {
        opt.PermitLimit = 50;
        opt.Window = TimeSpan.FromMinutes(1);
        // Up to 10 requests above the 50 permits wait for the next window, and any further
        // requests are rejected.
        opt.QueueLimit = 10;
    });
    options.AddFixedWindowLimiter("validate", opt =>
    {
        opt.PermitLimit = 5;
        // This is the strictest window: a sixth call within the same 10 minutes is rejected and
        // none are queued.
        opt.Window = TimeSpan.FromMinutes(10);
        opt.QueueLimit = 0;
    });

    options.AddFixedWindowLimiter("send-message", opt =>
    {
        opt.PermitLimit = 120;
        opt.Window = TimeSpan.FromMinutes(1);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("hub-get-chat", opt =>
    {
        opt.PermitLimit = 60;
        opt.Window = TimeSpan.FromMinutes(1);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("forward", opt =>
    {
        opt.PermitLimit = 60;
        opt.Window = TimeSpan.FromMinutes(1);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("pin", opt =>
    {
        opt.PermitLimit = 60;
        opt.Window = TimeSpan.FromMinutes(1);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("soft-delete-message", opt =>
    {
        opt.PermitLimit = 60;
        opt.Window = TimeSpan.FromMinutes(1);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("update-message", opt =>
    {
        opt.PermitLimit = 60;
        opt.Window = TimeSpan.FromMinutes(1);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("add-reaction", opt =>
    {
        opt.PermitLimit = 60;
        opt.Window = TimeSpan.FromMinutes(1);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("start-typing", opt =>
    {
        opt.PermitLimit = 20;
        opt.Window = TimeSpan.FromMinutes(1);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("stop-typing", opt =>
    {
        opt.PermitLimit = 20;
        opt.Window = TimeSpan.FromMinutes(1);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("acknowledge-inbox", opt =>
    {
        opt.PermitLimit = 60;
        opt.Window = TimeSpan.FromMinutes(1);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("acknowledge-deliver", opt =>
    {
        opt.PermitLimit = 60;
        opt.Window = TimeSpan.FromMinutes(1);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("acknowledge-read", opt =>
    {
        opt.PermitLimit = 60;
        opt.Window = TimeSpan.FromMinutes(1);
        opt.QueueLimit = 10;
    });
    
    options.AddFixedWindowLimiter("link-preview", opt =>
    {
        opt.PermitLimit = 30; 
        opt.Window = TimeSpan.FromMinutes(1);
        opt.QueueLimit = 0;
    });

    // The call and group policies from here on allow 20 permits per 10-minute window, which
    // averages 2 per minute.
    options.AddFixedWindowLimiter("start-call", opt =>
    {
        opt.PermitLimit = 20;
        opt.Window = TimeSpan.FromMinutes(10);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("accept-call", opt =>
    {
        opt.PermitLimit = 20;
        opt.Window = TimeSpan.FromMinutes(10);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("decline-call", opt =>
    {
        opt.PermitLimit = 20;
        opt.Window = TimeSpan.FromMinutes(10);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("end-call", opt =>
    {
        opt.PermitLimit = 20;
        opt.Window = TimeSpan.FromMinutes(10);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("get-call", opt =>
    {
        opt.PermitLimit = 20;
        opt.Window = TimeSpan.FromMinutes(10);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("get-call-history", opt =>
    {
        opt.PermitLimit = 20;
        opt.Window = TimeSpan.FromMinutes(10);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("action-call", opt =>
    {
        opt.PermitLimit = 20;
        opt.Window = TimeSpan.FromMinutes(10);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("browse-messages", opt =>
    {
        opt.PermitLimit = 20;
        opt.Window = TimeSpan.FromMinutes(10);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("broadcast-message", opt =>
    {
        opt.PermitLimit = 20;
        opt.Window = TimeSpan.FromMinutes(10);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("join-group", opt =>
    {
        opt.PermitLimit = 20;
        opt.Window = TimeSpan.FromMinutes(10);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("group-add-member", opt =>
    {
        opt.PermitLimit = 20;
        opt.Window = TimeSpan.FromMinutes(10);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("change-member-role", opt =>
    {
        opt.PermitLimit = 20;
        opt.Window = TimeSpan.FromMinutes(10);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("snapshot-members", opt =>
    {
        opt.PermitLimit = 20;
        opt.Window = TimeSpan.FromMinutes(10);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("transfer-ownership", opt =>
    {
        opt.PermitLimit = 20;
        opt.Window = TimeSpan.FromMinutes(10);
        opt.QueueLimit = 10;
    });

    options.AddFixedWindowLimiter("delete-group", opt =>
    {
        opt.PermitLimit = 20;
        opt.Window = TimeSpan.FromMinutes(10);
        opt.QueueLimit = 10;
    });
});

builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {

        // This lambda runs when the bearer options are first built, so a missing key, issuer or
        // audience throws at that point, not at registration.
        var identitySecretKey = builder.Configuration.GetValue<string?>("Authentication:SecretKey") ??
                                throw new InvalidOperationException("Authentication secret key not found.");
        options.TokenValidationParameters = new TokenValidationParameters()
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ClockSkew = TimeSpan.FromSeconds(30),
            ValidIssuer = builder.Configuration.GetValue<string>("Authentication:Issuer")
                          ?? throw new InvalidOperationException("Authentication issuer not found."),
            ValidAudience = builder.Configuration.GetValue<string>("Authentication:Audience")
                            ?? throw new InvalidOperationException("Authentication audience not found."),
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(identitySecretKey))
        };

        options.Events = new JwtBearerEvents()
        {
            OnMessageReceived = (context) =>
            {
                // A token in the cookie wins over one in the query string.
                var token = context.Request.Cookies["tasks-api-auth-token"];
                if (!string.IsNullOrEmpty(token))
                    context.Token = token;
                else
                {
                    // If the parameter is absent, the assigned value is empty. The bearer handler
                    // then falls back to the Authorization header.
                    var accessToken = context.Request.Query["access_token"];
                    context.Token = accessToken;
                }

                return Task.CompletedTask;
            }
        };
    });

builder.Services.AddAuthorization();
builder.Services.AddSignalR(opt =>
{
    // 45 seconds is three keep-alive intervals, so a client must stay silent well past its
    // expected pings before it is dropped.
    opt.ClientTimeoutInterval = TimeSpan.FromSeconds(45);
    opt.KeepAliveInterval = TimeSpan.FromSeconds(15);
    
});
builder.Services.AddSingleton<IUserIdProvider, CustomUserIdProvider>();
builder.Services.AddScoped<IUserIdentifier, UserIdentifier>();
// The tracker is a singleton, so its state lasts across connections. The scoped services below are
// created anew for each request or hub method call.
builder.Services.AddSingleton<IConnectionTracker, ConnectionTracker>();
builder.Services.AddScoped<GroupChatManager>();
builder.Services.AddScoped<IGroupsTracker, GroupsTracker>();
builder.Services.AddScoped<IGroupSecurityService, GroupSecurityService>();

var app = builder.Build();

// This is awaited before the pipeline is built, so it finishes before any request is served.
await app.Services.EnsureTablesCreatedAsync();

// By default these headers are honoured only from loopback proxies. Because this middleware runs
// first, IsHttps below reflects a forwarded HTTPS scheme.
app.UseForwardedHeaders(new ForwardedHeadersOptions
{
    ForwardedHeaders = ForwardedHeaders.XForwardedFor |
                       ForwardedHeaders.XForwardedProto |
                       ForwardedHeaders.XForwardedHost
});

app.Use((context, next) =>
{
    // The headers are added before next runs, so they are in place before the response starts.
    context.Response.Headers.Append("X-Content-Type-Options", "nosniff");
    context.Response.Headers.Append("X-Frame-Options", "DENY");
    context.Response.Headers.Append("Content-Security-Policy",
        "default-src 'self'; " +
        "script-src 'self' 'unsafe-inline' https://www.google.com https://www.gstatic.com/recaptcha/ 'unsafe-eval'; " +
        "frame-src https://www.google.com https://www.gstatic.com https://s.ytimg.com; " +
        "img-src https://img.youtube.com https://i.ytimg.com https://*.googleusercontent.com https://www.gstatic.com https://lh3.googleusercontent.com https://*.cloudinary.com https://plus.unsplash.com 'self' data:; " +
        "style-src 'self' 'unsafe-inline' https://fonts.googleapis.com https://www.gstatic.com; " +
        "font-src 'self' https://fonts.googleapis.com https://fonts.gstatic.com; " +
        "connect-src https://www.google.com https://www.gstatic.com 'self'; " +
        "worker-src 'self';");

    if (context.Request.IsHttps)
    {
        // A max-age of 31536000 seconds is 365 days.
        context.Response.Headers.Append("Strict-Transport-Security",
            "max-age=31536000; includeSubDomains; preload");
    }

    return next();
});

// This middleware is placed before the static files and endpoints, so it sees every request that
// reaches them.
app.UseRateLimiter();

// The upload endpoints save under the working directory's "uploads" folder and hand out
// /uploads/... addresses.
var uploadsPath = Path.Combine(Directory.GetCurrentDirectory(), "uploads");
// CreateDirectory does nothing when the folder already exists.
Directory.CreateDirectory(uploadsPath);
// A request that matches a file here ends the pipeline before CORS and authentication run.
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(uploadsPath), RequestPath = "/uploads" });

if (app.Environment.IsProduction())
{
    // Any environment other than Production, including staging, gets the dev policy.
    app.UseCors(policyName: "prod-cors");
}
else
{
    app.UseCors(policyName: "dev-cors");
}
// Authentication must come before authorization so that the user is set when policies are checked.
app.UseAuthentication();
app.UseAuthorization();
app.MapOpenApi();
// Returns the configured Dev_Origins list, or null when the section is missing.
app.MapGet("/debug/origins", () => Results.Ok(new
{
    origins = builder.Configuration.GetSection("Dev_Origins").Get<string[]>()
}));
// The hub authenticates with the token taken from the cookie or the access_token query value by
// OnMessageReceived above.
app.MapHub<ChatHub>("/chats");
app.MapControllers();

// This handler only catches exceptions thrown by components later in the pipeline than itself.
app.UseExceptionHandler(exceptionHandlerApp =>
{
    exceptionHandlerApp.Run(async context =>
    {
        context.Response.StatusCode = StatusCodes.Status500InternalServerError;
        context.Response.ContentType = MediaTypeNames.Application.Json;

        // If no error is recorded, the response keeps the 500 status and JSON content type but has
        // an empty body.
        var exceptionHandlerPathFeature = context.Features.Get<IExceptionHandlerPathFeature>();
        if (exceptionHandlerPathFeature?.Error != null)
        {
            var exception = exceptionHandlerPathFeature.Error;
            // Only the Development environment exposes the message, inner message, stack trace and
            // source. Every other environment gets a fixed message.
            if (app.Environment.IsDevelopment())
            {
                var response = new
                {
                    error = exception.Message,
                    detail = exception.InnerException?.Message,
                    stackTrace = exception.StackTrace,
                    source = exception.Source
                };

                await context.Response.WriteAsJsonAsync(response);
            }
            else
            {
                var response = new
                {
                    error = "An unexpected error occurred."
                };

                await context.Response.WriteAsJsonAsync(response);
            }
        }
    });
});

// This blocks until the host shuts down.
await app.RunAsync();

public partial class Program
{
}

/// <summary>
/// SignalR uses the returned value as the user id for the connection, and that id is what
/// Clients.User targets.
/// </summary>
public class CustomUserIdProvider : IUserIdProvider
{
    public string? GetUserId(HubConnectionContext connection)
    {
        // Returns null for an anonymous connection or one without the claim, so no user id is
        // attached to that connection.
        return connection.User?.FindFirst(ClaimTypes.INTERNAL_ID)?.Value;
    }
}
