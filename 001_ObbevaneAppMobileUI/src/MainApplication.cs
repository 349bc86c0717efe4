/*
 * Builds the Autofac container once, when the Android process starts. Before that, it can point
 * the REST services at the server named by EAPP_SERVICE_URL. Every registration is
 * single-instance, so each time a service is resolved the same shared object comes back for the
 * life of the process.
 */
using System;
using Android.App;
using Android.Runtime;
using Autofac;
using Obbevan.eApp.Mobile.UI.Utils;
using Obbevan.eApp.Security;
using Obbevan.eApp.Services;
using Obbevan.eApp.Services.Rest;
using Obbevan.eApp.Services.Sql;
using Obbevan.eApp.Sync;

namespace Obbevan.eApp.Mobile.UI
{
    /// <summary>
    /// Builds the container that activities and fragments fill their services from, one instance
    /// of each. EAPP_SERVICE_URL, when set, points the services at another eApp server.
    /// </summary>
    [Application]
    public class MainApplication : Application
    {
        public MainApplication(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public IContainer Container { get; private set; }

        public override void OnCreate()
        {
            base.OnCreate();

            // Set before any service exists: HOST is read once, when each service makes its client.
            var serviceUrl = Environment.GetEnvironmentVariable("EAPP_SERVICE_URL");
            // When the variable is unset or empty, BaseService keeps its own values.
            if (!string.IsNullOrEmpty(serviceUrl))
            {
                // A value that is not an absolute URI throws here, before any service is
                // registered.
                var uri = new Uri(serviceUrl);
                BaseService.HOST = serviceUrl.TrimEnd('/') + BaseService.DIR;
                BaseService.HEAD2 = uri.Scheme + "://";
                BaseService.CORE = uri.Authority;
                BaseService.MEDIA = serviceUrl.TrimEnd('/');
            }

            var builder = new ContainerBuilder();
            builder.RegisterType<PreferencesPrincipal>().As<Principal>().SingleInstance();
            // One registration serves both SqlDatabase and IDatabaseProvider, so both resolve to
            // the same database object.
            builder.RegisterType<SqlDatabase>().AsSelf().As<IDatabaseProvider>().SingleInstance();
            builder.RegisterType<RestAuthenticationService>().As<IAuthenticationService>().SingleInstance();
            builder.RegisterType<RestAppService>().As<IAppService>().SingleInstance();
            builder.RegisterType<RestSurveyService>().As<ISurveyService>().SingleInstance();
            builder.RegisterType<RestMobappService>().As<IMobappService>().SingleInstance();
            builder.RegisterType<SqlAppProvider>().As<IAppProvider>().SingleInstance();
            builder.RegisterType<SqlSurveyProvider>().As<ISurveyProvider>().SingleInstance();
            builder.RegisterType<SqlMobappProvider>().As<IMobappProvider>().SingleInstance();
            builder.RegisterType<ImageLoader>().As<IImageLoader>().SingleInstance();
            builder.RegisterType<SyncManager>().SingleInstance();
            Container = builder.Build();
        }
    }
}
