// Stand-in for the settings server: starts it on the address given with --urls, for example
// --urls http://127.0.0.1:5099, reading the settings file named by --SettingsFile.
Settings.Server.SettingsServer.Build(args).Run();
