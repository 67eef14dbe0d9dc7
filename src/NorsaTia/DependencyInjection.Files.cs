/*
 * Wires up file storage: a FileServerUrl value selects the HTTP-backed IFileService, and otherwise
 * files go to local virtual disks. It also registers the thumbnail generator and one shared
 * VirtualDiskLoadBalancer built from the VirtualDisks section, which the local service uses for
 * every save and read.
 */
using NorsaTia.Files;
using NorsaTia.Files.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;

namespace NorsaTia;

public static partial class DependencyInjection
{
    public static IServiceCollection AddFileServer(this IServiceCollection services, IConfiguration config)
    {
        var isRemoteDisk = !string.IsNullOrWhiteSpace(config.GetValue<string>("FileServerUrl"));

        // thumbnail generator
        services.AddTransient<IImageThumbnailGenerator, ImageMagickThumbnailGenerator>();
        if (isRemoteDisk)
        {
            services.AddTransient<IFileService, RemoteFileService>();
        }
        else
        {
            services.AddTransient<IFileService, LocalFileService>();
        }

        var vds = new List<VirtualDisk>();
        config.GetSection("VirtualDisks").Bind(vds);
        // Without configured disks, one disk named docs_1 at /upload is used, so the balancer
        // never receives an empty list.
        if (vds == null || vds.Count == 0)
        {
            // the default virtual disk
            vds = new()
            {
                new VirtualDisk
                {
                    Path = "/upload",
                    Name = "docs_1",
                    Weight = 100
                }
            };
        }

        // Virtual disk load balancer
        services.AddSingleton<VirtualDiskLoadBalancer>(new VirtualDiskLoadBalancer(vds));
        return services;
    }
}
