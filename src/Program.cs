/*
 * Starts the Avalonia desktop app or, with `--self-test`, runs the launcher's detection without
 * opening a window and writes a plain-text report. SelfTest works through a chain of steps: it
 * finds the game exe, reads game.toml for the disc identity, and picks a disc path (argument, then
 * launcher.json, then a guess). It then inspects the disc, hashing it if needed, and reports
 * settings, mods, controllers and the button map. CheckWriters runs the settings and mod-state
 * writers against copies in a temp folder and reads the results back. A missing exe, an unplayable
 * disc or a failed writer check makes the report FAIL and the exit code 1.
 */
using Avalonia;
using LorbeNex.Core;

namespace LorbeNex;

// Entry point. `--self-test` runs the launcher's detection and writes a summary to launcher-selftest.txt:
//   dotnet run -- --self-test
//   dotnet run -- --self-test "D:\Discs\lorvavex.bin"
static class Program
{
	/// <summary>
	/// Stays null unless `--capture-screenshots` is passed. It then holds the absolute form of the
	/// next argument, resolved against the current directory, or the app's base directory when the
	/// flag is the last argument.
	/// </summary>
	public static string? CaptureFolder { get; private set; }

	/// <summary>
	/// Runs the main thread as a single-threaded COM apartment, as Windows desktop UI expects.
	/// </summary>
	[STAThread]
	public static int Main(string[] args)
	{
		// The flag may sit anywhere in args, and whatever follows it is taken as the disc path.
		// The self-test returns before Avalonia is built, so its PASS/FAIL becomes the process
		// exit code and no window opens.
		int test = Array.IndexOf(args, "--self-test");
		if (test >= 0)
			return SelfTest(test + 1 < args.Length ? args[test + 1] : null);

		int capture = Array.IndexOf(args, "--capture-screenshots");
		if (capture >= 0)
			CaptureFolder = Path.GetFullPath(capture + 1 < args.Length ? args[capture + 1] : AppContext.BaseDirectory);

		// Blocks until the desktop lifetime ends; this path always returns 0.
		BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
		return 0;
	}

	/// <summary>
	/// Picks the platform backend at runtime, registers the Inter font and routes Avalonia's logs
	/// to Trace.
	/// </summary>
	public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();

	/// <summary>
	/// Only three checks can clear `ok`: no game exe, a disc that isn't playable, and a writer
	/// check that doesn't start with "ok". Every other line is informational.
	/// </summary>
	static int SelfTest(string? discArgument)
	{
		var report = new System.Text.StringBuilder();
		// launcher.json supplies the saved exe path, the saved disc path, cached MD5s and the
		// controller choices. It is only written back here after a fresh hash.
		LauncherState state = LauncherState.Load();
		bool ok = true;

		report.AppendLine($"launcher    : {Environment.ProcessPath} ({System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)})");

		// Detection continues with a null exe so the disc section still reports. The settings,
		// mods and controller block below is skipped in that case.
		string? gameExe = GameInstall.FindGameExe(state.GameExe);
		report.AppendLine($"game exe    : {gameExe ?? "(not found)"}");
		if (gameExe is null)
			ok = false;

		TomlTable gameToml = GameInstall.ReadGameToml(gameExe);
		DiscIdentity identity = DiscIdentity.From(gameToml, GameInstall.GameTomlPath(gameExe));
		// An identity can hold several accepted sizes and hashes, shown joined with " / ". "N0"
		// adds group separators, e.g. 1234567 becomes "1,234,567" in an English culture.
		report.AppendLine($"disc ident  : SLES-02193, track 1 {string.Join(" / ", identity.Sizes.Select(s => s.ToString("N0")))} bytes, " +
			$"MD5 {string.Join(" / ", identity.Md5s)} (from {identity.Source})");

		// The mode label follows the same priority as the path. With no argument but a saved path,
		// the mode is "launcher.json" and no guess is made.
		string? guess = discArgument ?? state.DiscPath ?? GameInstall.GuessDisc(gameExe, gameToml);
		string mode = discArgument is not null ? "argument" : state.DiscPath is not null ? "launcher.json" : "guessed";
		report.AppendLine($"disc        : {guess ?? "(none)"} ({mode})");

		DiscInfo disc = DiscImage.Inspect(guess, identity, state);
		if (disc.TrackFile is not null)
			report.AppendLine($"track 1     : {disc.TrackFile} ({disc.Size:N0} bytes)");
		// Hashing happens inline with no progress callback. The result is cached under the file's
		// path, size and modified time and saved before the status is re-derived, so an unchanged
		// file is not hashed again on later runs.
		if (disc.Status == DiscStatus.NeedsHash)
		{
			var timer = System.Diagnostics.Stopwatch.StartNew();
			string md5 = DiscImage.Md5(disc.TrackFile!, onProgress: null);
			state.RememberMd5(disc.TrackFile!, disc.Size, disc.ModifiedUtc, md5);
			state.Save();
			report.AppendLine($"md5         : {md5} (hashed in {timer.ElapsedMilliseconds} ms, cached in launcher.json)");
			disc = DiscImage.WithMd5(disc, md5, identity);
		}
		else if (disc.TrackFile is not null && state.CachedMd5(disc.TrackFile, disc.Size, disc.ModifiedUtc) is { } cached)
		{
			report.AppendLine($"md5         : {cached} (cached in launcher.json)");
		}
		report.AppendLine($"disc check  : {disc.Status} - {disc.Detail}");
		if (!disc.Playable)
			ok = false;

		if (gameExe is not null)
		{
			string folder = Path.GetDirectoryName(gameExe)!;
			// Settings come from the game folder, with game.toml supplying the defaults.
			PlayerSettings settings = PlayerSettings.Load(folder, gameToml);
			report.AppendLine($"settings    : {settings.FilePath} ({(settings.FileExists ? "exists" : "not created yet; game.toml defaults apply")})");
			if (settings.SyntaxError is not null)
				report.AppendLine($"  SYNTAX ERROR (the game ignores the file): {settings.SyntaxError}");
			int internalResolution = settings.InternalResolutionValue;
			// The scale depends on the primary display's height, so the same setting can report a
			// different scale on another monitor.
			int displayHeight = InternalResolution.PrimaryDisplayHeight();
			report.AppendLine($"  internal resolution : {InternalResolution.Label(internalResolution)} (scale {InternalResolution.Scale(internalResolution, displayHeight)}x; " +
				$"settings.toml internal_resolution={settings.Raw("video", "internal_resolution") ?? "-"} supersampling={settings.Raw("video", "supersampling") ?? "-"})");
			report.AppendLine(
				$"  renderer={settings.Renderer} fullscreen={settings.Fullscreen} vsync={settings.VSync} " +
				$"window_width={settings.WindowWidth?.ToString() ?? "auto"} texture_filtering={(settings.BilinearTextures ? "bilinear" : "nearest")} " +
				$"antialiasing={settings.Antialiasing} crt_filter={settings.CrtFilter} scanlines={settings.Scanlines} " +
				$"scanline_strength={settings.ScanlineStrength:0.0##} fast_boot={settings.FastBoot} spu_hq={settings.HighQualityAudio} " +
				$"frequency={settings.AudioFrequency}");
			// Only a note: this key never affects `ok`.
			string? ignored = settings.Raw("video", "frame_interpolation");
			if (ignored is not null)
				report.AppendLine($"  note: settings.toml has frame_interpolation = {ignored} (ignored by the game; smooth motion is the mod below)");

			string modsRoot = LauncherMods.ModsRoot(gameExe);
			ModCatalog catalog = ModCatalog.Scan(modsRoot);
			ModState mods = ModState.Load(modsRoot);
			report.AppendLine($"mod catalog : {modsRoot} ({catalog.Packages.Count} packages: {string.Join(", ", catalog.Packages.Select(p => p.Id + " " + p.Version))})");
			foreach (string error in catalog.Errors)
				report.AppendLine($"  MANIFEST ERROR: {error}");
			report.AppendLine($"mod state   : {mods.Path} ({(mods.Exists ? "exists" : "not created yet; manifest defaults apply")})");
			if (mods.Error is not null)
				report.AppendLine($"  UNREADABLE (the game starts with no mods): {mods.Error}");
			// Labels are padded to line up the report columns. The trailing arguments are the
			// option names whose values get listed.
			ReportMod(report, catalog, mods, "widescreen   ", "lorvavex.enhancement.widescreen", "widescreen", "aspect");
			ReportMod(report, catalog, mods, "smooth motion", "lorvavex.enhancement.smooth-motion", "smooth-motion", "rate", "blend");
			ReportMod(report, catalog, mods, "pgxp         ", "psx.enhancement.pgxp", "pgxp");
			ReportMod(report, catalog, mods, "unlock all   ", "lorvavex.cheat.unlock-all", "unlock-all");
			ReportMod(report, catalog, mods, "cd speed     ", "psx.enhancement.cd-speed", "cd-speed", "multiplier", "instant");
			// Mirrors the launcher's CD speed label: off gives "Off", instant gives "Instant
			// (hand-set)", otherwise the multiplier, e.g. "8" gives "8x".
			ModPackage? cdPkg = catalog.Find("psx.enhancement.cd-speed");
			if (cdPkg is not null)
			{
				bool cdOn = mods.IsEnabled(cdPkg, "cd-speed");
				bool instant = mods.OptionValue(cdPkg, "cd-speed", "instant") == "true";
				string multiplier = mods.OptionValue(cdPkg, "cd-speed", "multiplier");
				report.AppendLine($"    launcher shows: {(!cdOn ? "Off" : instant ? "Instant (hand-set)" : $"{multiplier}x")}");
			}
			const string fastLoadingId = "psx.enhancement.fast-loading";
			bool fastLoadingExcluded = LauncherMods.ExcludedBuiltins(gameExe).Contains(fastLoadingId);
			ModPackage? fastLoading = catalog.Find(fastLoadingId);
			// Explains why fast loading isn't offered: excluded by the build, missing from the
			// catalog, or still bundled.
			string fastLoadingNotOffered = fastLoadingExcluded
				? "excluded by the game build (EXCLUDE_BUILTIN_MODS)"
				: fastLoading is null ? "absent from this build's catalog" : "still in mods\\bundled (until the game is rebuilt with it excluded)";
			string fastLoadingState = fastLoading is not null
				? mods.IsEnabled(fastLoading, "fast-loading") ? "ON in state.toml, so it still runs in this build" : "off"
				: "inactive";
			// A plain text search of state.toml for the quoted id, so a leftover entry is reported
			// even when the catalog no longer has the package.
			string fastLoadingLeftover = mods.Text.Contains("\"psx.enhancement.fast-loading\"") ? "; its old state.toml entry is left as it is" : "";
			report.AppendLine($"  fast loading  : not offered by the launcher; {fastLoadingNotOffered}; {fastLoadingState}{fastLoadingLeftover}");

			bool[] controllers = XInput.Connected();
			int connected = controllers.Count(c => c);
			report.AppendLine($"controllers : {XInput.Describe(connected)} via {XInput.Library} (slots {string.Join(" ", controllers.Select((c, i) => $"{i}:{(c ? "connected" : "-")}"))})");
			// Keeps at most four saved choices, normalizes them and pads with "auto" to exactly
			// four. For example, a saved ["gamepad"] becomes gamepad auto auto auto.
			var choices = state.Controllers.Take(4).Select(DeviceChoice.Normalize).ToList();
			while (choices.Count < 4)
				choices.Add("auto");
			string[] plan = ControllerPlan.Resolve(choices, connected);
			report.AppendLine($"  choices (launcher.json) : {string.Join(" ", choices.Select((c, i) => $"P{i + 1}={c}"))}");
			report.AppendLine($"  PLAY would write        : [controller] {string.Join(" ", plan.Select((d, i) => $"p{i + 1}_device=\"{d}\""))} multitap={(ControllerPlan.NeedsMultitap(plan) ? "true" : "false")}");
			// Shows the plan for every pad count from 0 to 4 except the real one. The extra space
			// after "pad" keeps the singular line aligned with "pads".
			for (int n = 0; n <= 4; n++)
				if (n != connected)
					report.AppendLine($"    with {n} pad{(n == 1 ? " " : "s")} instead   : {ControllerPlan.Summary(ControllerPlan.Resolve(choices, n))}");
			report.AppendLine($"  settings.toml now       : {string.Join(" ", Enumerable.Range(1, 4).Select(p => $"p{p}_device={settings.Device(p)}"))} multitap={(settings.Multitap ? "true" : "false")} (game.toml [controller] p1_device={gameToml.Table("controller")?.String("p1_device") ?? "-"})");
			report.AppendLine($"  pad type / deadzone     : {string.Join(" ", Enumerable.Range(1, 4).Select(p => $"p{p}_mode={settings.PadMode(p)}"))} deadzone={settings.Deadzone(1)}");
			uint? slots = BuildInfo.PlayerSlots(gameExe);
			// `slots is < 5` is false for null, so the warning appears only when build.ninja gave
			// a count below five.
			report.AppendLine($"  player slots in build   : {slots?.ToString() ?? "unknown (no build.ninja next to the exe)"}{(slots is < 5 ? $" (multitap needs {5}: players 3-4 can't reach the game in this build)" : "")}");

			var map = InputMap.Load(gameExe);
			// Lists the Xbox control mapped to each of the ten PlayStation buttons, from input.ini
			// when present, otherwise the defaults.
			report.AppendLine($"  button map ({(map.FromFile ? "input.ini" : "defaults")}) : {string.Join(" ", new[] { "cross", "circle", "square", "triangle", "l1", "r1", "l2", "r2", "select", "start" }.Select(k => $"{k}={map.XboxFor(k)}"))} left-stick-moves={map.LeftStickMoves}");

			string writable = CheckWriters(settings.FilePath, mods.Path, catalog);
			report.AppendLine($"writer check: {writable}");
			// CheckWriters reports success with text starting "ok", and every failure starts with
			// "FAIL".
			if (!writable.StartsWith("ok"))
				ok = false;
			// The launch command is only shown when there is a disc path to pass.
			if (guess is not null)
				report.AppendLine($"command     : {GameRunner.Describe(GameRunner.StartInfo(gameExe, guess))}");
		}

		string? backgroundArt = LauncherArt.Background;
		report.AppendLine($"art         : background {backgroundArt ?? "(none: drawn backdrop)"}, logo {LauncherArt.Logo ?? (backgroundArt is not null ? "(none: the background's own title logo shows)" : "(none: typed LORVAVEX MAYHEM title)")}");
		report.AppendLine($"logs        : {GameRunner.LogsFolder} (game output: last-run.log; exit report: last-run-report.json)");
		report.AppendLine($"result      : {(ok ? "PASS" : "FAIL")}");
		// The report overwrites any earlier one next to the executable and is written whether the
		// run passes or fails.
		System.IO.File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "launcher-selftest.txt"), report.ToString());
		return ok ? 0 : 1;
	}

	static void ReportMod(System.Text.StringBuilder r, ModCatalog catalog, ModState mods, string label, string packageId, string featureId, params string[] options)
	{
		// Report the version the state file pins, not the launcher's - the question is which
		// version the game will read from the state.toml this launcher last wrote
		ModPackage? package = catalog.Find(packageId, mods.PinnedVersion(packageId));
		// A package or feature missing at the pinned version prints one note line and lists no
		// options.
		ModFeature? feature = package?.Feature(featureId);
		if (package is null || feature is null)
		{
			r.AppendLine($"  {label} : (not in this build's catalog: {packageId})");
			return;
		}
		// Each option prints as name=current value, followed by its allowed values in brackets
		// when the option defines choices. Free-form options print the value alone.
		string values = string.Join(" ", options.Select(o => {
			ModOption? option = package.Option(featureId, o);
			List<string> choices = option?.Choices.Select(c => c.Value).ToList() ?? new();
			return $"{o}={mods.OptionValue(package, featureId, o)}{(choices.Count > 0 ? $" [{string.Join("|", choices)}]" : "")}";
		}));
		// TrimEnd drops the trailing space left when no option names were passed.
		r.AppendLine($"  {label} : {(mods.IsEnabled(package, featureId) ? "on" : "off")} (default {(feature.DefaultEnabled ? "on" : "off")}, {feature.Channel}) {packageId}/{featureId} {values}".TrimEnd());
	}

	// Every in-place edit in a copy of the file, read back: only the edited lines may differ.
	static string CheckWriters(string settingsPath, string statePath, ModCatalog catalog)
	{
		// The process id in the folder name keeps two concurrent self-tests apart. The folder is
		// removed in the finally block whatever the outcome.
		string copy = Path.Combine(Path.GetTempPath(), $"lorbenex-selftest-{Environment.ProcessId}");
		try
		{
			Directory.CreateDirectory(copy);
			// With no settings.toml yet, a small sample with a full-line and a trailing comment
			// stands in, so the comment-keeping check still has lines to test.
			string original = File.Exists(settingsPath) ? File.ReadAllText(settingsPath) : "# a comment the launcher must keep\n[video]\nrenderer = \"opengl\"  # trailing comment\n\n[controller]\np1_mode = \"digital\"\n";
			string copiedSettings = Path.Combine(copy, "settings.toml");
			File.WriteAllText(copiedSettings, original);
			// An empty table as game.toml means only the copied file's own values are read.
			PlayerSettings settings = PlayerSettings.Load(copy, new TomlTable());
			// Each value is flipped away from its current one, so every write changes a line. For
			// example, 2160 becomes 1440 and any other value becomes 2160.
			settings.InternalResolutionValue = settings.InternalResolutionValue == 2160 ? 1440 : 2160;
			settings.VSync = settings.VSync == 0 ? 1 : 0;
			settings.ScanlineStrength = settings.ScanlineStrength > 0.6 ? 0.3 : 0.8;
			settings.HighQualityAudio = !settings.HighQualityAudio;
			// Player 3 and 4 entries are expected to need multitap; the read-back below requires
			// Multitap to be true.
			string[] plan = ["gamepad", "gamepad", "keyboard", "none"];
			settings.WriteControllerAssignment(plan, ControllerPlan.NeedsMultitap(plan));
			for (int p = 1; p <= 4; p++)
				settings.SetPadMode(p, "analog");
			settings.SetDeadzone(1, 6554);
			settings.Save();
			string written = File.ReadAllText(copiedSettings);
			// Throws on invalid TOML, which the catch turns into a FAIL.
			Toml.Parse(written);
			// An original line passes if it appears verbatim anywhere in the written file, or if
			// it starts with a key the edits own. So `renderer = "opengl"  # trailing comment`
			// must survive byte for byte, while `vsync = 0` may become `vsync = 1`. The "p1_"
			// prefix covers every player-1 key.
			var allowed = new HashSet<string>(written.Replace("\r\n", "\n").Split('\n'));
			string[] touchedKeys = ["internal_resolution", "supersampling", "vsync", "scanline_strength", "spu_hq", "p1_", "p2_", "p3_", "p4_", "multitap"];
			var lost = original.Replace("\r\n", "\n").Split('\n')
				.Where(l => !allowed.Contains(l) && !touchedKeys.Any(k => l.TrimStart().StartsWith(k)))
				.ToList();
			if (lost.Count > 0)
				return "FAIL: settings.toml lines lost: " + string.Join(" | ", lost);
			// Reloading from disk proves the written values parse back to what was set, not just
			// that the text changed.
			var written2 = PlayerSettings.Load(copy, new TomlTable());
			if (written2.InternalResolutionValue != settings.InternalResolutionValue || written2.VSync != settings.VSync || written2.HighQualityAudio != settings.HighQualityAudio)
				return "FAIL: settings.toml values didn't read back";
			if (written2.Device(1) != "gamepad" || written2.Device(2) != "gamepad" || written2.Device(3) != "keyboard" || written2.Device(4) != "none" || !written2.Multitap || written2.PadMode(4) != "analog" || written2.Deadzone(1) != 6554)
				return "FAIL: [controller] values didn't read back";
			// The writer must never add this key, because the game ignores it.
			if (written.Contains("frame_interpolation") && !original.Contains("frame_interpolation"))
				return "FAIL: frame_interpolation was written to settings.toml";

			string modCopy = Path.Combine(copy, "mods");
			Directory.CreateDirectory(modCopy);
			// Without a real state.toml the copy folder starts empty, so the checks run against a
			// fresh state.
			if (File.Exists(statePath))
				File.Copy(statePath, Path.Combine(modCopy, "state.toml"));
			var state = ModState.Load(modCopy);
			if (state.Error is not null)
				return "FAIL: state.toml unreadable: " + state.Error;
			// Captured before any edit, for the lost-lines comparison after the round trip.
			string originalStateText = state.Text;
			ModPackage? widescreen = catalog.Find("lorvavex.enhancement.widescreen");
			ModPackage? smoothMotion = catalog.Find("lorvavex.enhancement.smooth-motion");
			if (widescreen is null || smoothMotion is null)
				return "FAIL: widescreen / smooth-motion packages missing from the catalog";
			state.Set(widescreen, "widescreen", !state.IsEnabled(widescreen, "widescreen"), new() { ["aspect"] = "21:9" });
			state.Set(smoothMotion, "smooth-motion", true, new() { ["rate"] = "120", ["blend"] = "linear" });
			ModPackage? cdPkg = catalog.Find("psx.enhancement.cd-speed");
			if (cdPkg is not null)
				state.Set(cdPkg, "cd-speed", true, new() { ["multiplier"] = "8", ["instant"] = "false" });
			ModPackage? unlockAll = catalog.Find("lorvavex.cheat.unlock-all");
			// Set to the opposite of the current value, so the write always flips unlock-all and
			// the read-back proves the change.
			bool unlockOn = unlockAll is not null && !state.IsEnabled(unlockAll, "unlock-all");
			if (unlockAll is not null)
				state.Set(unlockAll, "unlock-all", unlockOn, new());
			state.Save();
			var back = ModState.Load(modCopy);
			if (back.Error is not null)
				return "FAIL: written state.toml unreadable: " + back.Error;
			if (unlockAll is not null)
			{
				if (back.IsEnabled(unlockAll, "unlock-all") != unlockOn)
					return "FAIL: unlock-all didn't read back";
				// The exact text the game's layout uses, newlines included. A block with the right
				// values but a different layout still fails.
				var block = $"[[feature]]\npackage_id = \"{"lorvavex.cheat.unlock-all"}\"\nid = \"{"unlock-all"}\"\n" + $"enabled = {(unlockOn ? "true" : "false")}\n";
				if (!back.Text.Contains(block))
					return "FAIL: unlock-all [[feature]] block isn't in the game's layout";
			}
			if (back.OptionValue(widescreen, "widescreen", "aspect") != "21:9" || !back.IsEnabled(smoothMotion, "smooth-motion") || back.OptionValue(smoothMotion, "smooth-motion", "rate") != "120")
				return "FAIL: state.toml values didn't read back";
			if (cdPkg is not null)
			{
				if (!back.IsEnabled(cdPkg, "cd-speed") || back.OptionValue(cdPkg, "cd-speed", "multiplier") != "8" || back.OptionValue(cdPkg, "cd-speed", "instant") != "false")
					return "FAIL: CD speed didn't read back";
			}
			// Any line the original held, bar the keys the edits own, must still be there after the round trip
			var owned = new[] { "enabled", "aspect", "rate", "blend", "multiplier", "instant", "[feature.values]" };
			// `Except` is a set difference: blank lines are skipped, duplicates collapse and order
			// is ignored. Only a line that vanished entirely counts as lost.
			var lostState = originalStateText.Split('\n').Where(l => l.Length > 0 && !owned.Any(l.StartsWith))
				.Except(back.Text.Split('\n')).ToList();
			if (lostState.Count > 0)
				return "FAIL: state.toml lost lines: " + string.Join(" | ", lostState);

			// A catalog without fast-loading: saving CD speed must leave an old fast-loading entry as it was
			string future = Path.Combine(copy, "future-mods");
			Directory.CreateDirectory(future);
			// Copies every manifest.toml from the bundled folder next to state.toml, except those
			// under a fast-loading folder. This gives a catalog that no longer knows fast loading.
			string bundledCatalog = Path.Combine(Path.GetDirectoryName(statePath)!, "bundled");
			if (Directory.Exists(bundledCatalog))
				foreach (string manifest in Directory.EnumerateFiles(bundledCatalog, "manifest.toml", SearchOption.AllDirectories))
				{
					string relative = Path.GetRelativePath(bundledCatalog, manifest);
					if (!relative.StartsWith("psx.enhancement.fast-loading", StringComparison.Ordinal))
					{
						string dest = Path.Combine(future, "bundled", relative);
						Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
						File.Copy(manifest, dest);
					}
				}
			if (File.Exists(statePath))
				File.Copy(statePath, Path.Combine(future, "state.toml"));
			var official = ModCatalog.Scan(future);
			var stateless = ModState.Load(future);
			if (official.Find("psx.enhancement.fast-loading") is not null)
				return "FAIL: fast-loading still in the simulated catalog";
			// Fast-loading lines are collected before and after a CD speed save. Any difference,
			// even reordering, fails the check.
			string fastLoadingLinesBefore = string.Join("\n", stateless.Text.Split('\n').Where(l => l.Contains("psx.enhancement.fast-loading")));
			ModPackage? cdPkg2 = official.Find("psx.enhancement.cd-speed");
			if (cdPkg2 is not null)
			{
				stateless.Set(cdPkg2, "cd-speed", true, new() { ["multiplier"] = "4", ["instant"] = "false" }); stateless.Save();
			}
			string fastLoadingLinesAfter = string.Join("\n", ModState.Load(future).Text.Split('\n').Where(l => l.Contains("psx.enhancement.fast-loading")));
			if (fastLoadingLinesAfter != fastLoadingLinesBefore)
				return "FAIL: the old fast-loading state.toml entry changed";
			// Counts the original lines, ignoring trailing newlines; the sample text gives 6.
			int keptLines = original.Replace("\r\n", "\n").TrimEnd('\n').Split('\n').Length;
			return $"ok (settings.toml: {keptLines} original lines kept + display/audio/controller edits read back, valid TOML; " +
				$"state.toml: widescreen/smooth motion{(cdPkg is not null ? "/CD speed 8x" : "")}{(unlockAll is not null ? "/unlock-all " + (unlockOn ? "on" : "off") : "")} read back, other entries kept, valid TOML; " +
				$"catalog without fast-loading: CD speed saved, old fast-loading entry untouched; temp copies in {copy}, deleted)";
		}
		catch (Exception ex)
		{
			// Any exception, such as an IO error while copying or a TOML parse error, becomes a
			// FAIL naming its type and message.
			return "FAIL: " + ex.GetType().Name + ": " + ex.Message;
		}
		finally
		{
			// Cleanup errors are swallowed so they can't replace the check's result.
			try
			{
				Directory.Delete(copy, recursive: true);
			}
			catch (Exception) { }
		}
	}
}
