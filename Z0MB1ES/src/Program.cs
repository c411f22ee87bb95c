internal static class Program {
	/// <summary>
	/// --run plays a prepared game, --run-managed is the same run started by the launcher (it may
	/// ask for a reimport with exit 10), and no arguments start the platform's launcher; on
	/// Windows, where the setup helper installs the game beside the executable, that installed
	/// layout is run. Anything else gets RunSession's usage (exit 2).
	/// </summary>
	private static int Main(string[] args) {
		using RunLog log = RunLog.Start();
		if (args.Length > 0 && args[0] == "--run") return RunSession.Start(args);
		if (args.Length > 0 && args[0] == "--run-managed") return RunSession.Start(args, enableReimport: true);
		if (args.Length > 0) return RunSession.Start([]);
		if (OperatingSystem.IsLinux()) return LinuxHost.StartAsync().GetAwaiter().GetResult();
		if (OperatingSystem.IsMacOS()) return MacHost.StartAsync().GetAwaiter().GetResult();
		string program = AppContext.BaseDirectory;
		return RunSession.Start(["--run", Path.Combine(program, "ZombiesWP7.dll"), "--content", program]);
	}
}
