// Stand-in for the online account service: dotnet run --project stubs/AccountService --urls http://127.0.0.1:5080
AccountService.AccountServiceHost.Create(args).Run();
