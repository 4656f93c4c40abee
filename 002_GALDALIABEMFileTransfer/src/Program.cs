/*
 * Starts the app by building a generic host whose web server is set up for Electron and configured
 * by Startup, then blocks in Run until the host shuts down.
 */
using ElectronNET.API.Entities;
using ElectronNET.API;
using GALDALIA.OpenCDE.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using GALDALIA.BEM.FileTransfer;
using Microsoft.AspNetCore;

internal class Program
{
    static void Main(string[] args)
    {
        var builder = Host.CreateDefaultBuilder(args)
          .ConfigureWebHostDefaults(webBuilder =>
          {
              webBuilder.UseElectron(args);
              webBuilder.UseStartup<Startup>();
          });

        using IHost host = builder.Build();

        host.Run();
    }
}
