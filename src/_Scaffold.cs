// TEMPORARY SCAFFOLD: placeholder declarations so the whole app compiles while the real classes are
// written. Each helper replaces its part with the real class in its own file and deletes it here.
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FtpBuilder;

// ---- account (issue 3) ----

// ---- window (issue 7) ----

// ---- model (issue 2) ----

// ---- self-test (issue 8): SelfTest*.cs are left out of the build until they compile ----
public static class SelfTest
{
    public static void MakeTestData(string folder) => throw new NotImplementedException();
    public static int Run(string repository, string report) => throw new NotImplementedException();
}
