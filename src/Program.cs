/*
 * Wires the web app: controllers, SignalR at /signalr, and Hangfire with in-memory storage and a
 * server in this process. Every service is a singleton, so one ResPartnerService list holds all
 * partners for the life of the process and is shared by requests and jobs. Queued jobs do not
 * survive a restart.
 */
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BasePartner.ImportExportExcelBusiness;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.SignalRUtils;
using Hangfire;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
services.AddControllers();
services.AddApiVersioning();
services.AddSignalR();
services.AddHangfire(configuration => configuration.UseInMemoryStorage());
services.AddHangfireServer();
services.AddSingleton<IHttpRequestHelper, HttpRequestHelper>();
services.AddSingleton<ILoggingService, LoggingService>();
services.AddSingleton(typeof(IBroadcaster<>), typeof(Broadcaster<>));
services.AddSingleton<IResPartnerService, ResPartnerService>();
services.AddSingleton<IResPartnerImportExportExcelService, ResPartnerImportExportExcelService>();

var app = builder.Build();
app.MapControllers();
app.MapHub<SignalRHub>("/signalr");
app.Run();
