// Stand-in for the Link installer that the update server offers (the real one replaces Link and
// restarts it). It only records that it ran: it appends a line to the file named by
// LINK_INSTALLER_LOG, by default link-installer.log in the temp folder.
var log = Environment.GetEnvironmentVariable("LINK_INSTALLER_LOG") ?? Path.Combine(Path.GetTempPath(), "link-installer.log");
File.AppendAllText(log, $"{DateTime.Now:O} installer stand-in ran: {Environment.GetCommandLineArgs()[0]}\n");
