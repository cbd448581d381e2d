/*
 * Starts the app on the desktop host with the X11 and Linux frame buffer back ends.
 */
using Uno.UI.Hosting;

UnoPlatformHostBuilder.Create()
    .App(() => new CruiseControlMigrationUI.App())
    .UseX11()
    .UseLinuxFrameBuffer()
    .Build()
    .Run();
