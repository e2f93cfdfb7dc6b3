// The stand-ins of the outside hosts the cloud program calls, served together on one loopback port
// (ASPNETCORE_URLS, default http://127.0.0.1:5080). Each host's part is in its own file.
var builder = WebApplication.CreateBuilder(args);
CAccessStub.ListenWithTls(builder);
var app = builder.Build();

StripeStub.Map(app);
GymServerStub.Map(app);
CAccessStub.Map(app);
WhatsAppStub.Map(app);

app.Run(app.Configuration["urls"] ?? "http://127.0.0.1:5080");
