using Microsoft.Extensions.Hosting;

MineLia.Host.MineLiaHost.Build(args).Run();
