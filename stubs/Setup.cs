// Stand-in for the installer that the dialog launches: it installs nothing and ends with the exit
// code that SETUP_EXIT gives, 0 when unset, so a run can choose how setup ends.
internal static class Setup {
  private static int Main() {
    return int.Parse(System.Environment.GetEnvironmentVariable("SETUP_EXIT") ?? "0");
  }
}
