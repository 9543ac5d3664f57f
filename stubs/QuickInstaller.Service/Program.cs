// Stand-in for the QuickInstaller web service: run with --urls http://127.0.0.1:5080
// (--releases <file> for another client-releases file, --catalog <file> for another catalog).
await QuickInstaller.Service.ServiceStandIn.Build(args).RunAsync();
