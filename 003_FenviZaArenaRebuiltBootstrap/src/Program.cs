/*
 * Chooses between two console diagnostic modes and the window, based on the arguments. The prepare
 * mode validates the source and then prepares a session only if validation passed with a receipt.
 * Both console modes print the report as indented JSON and return 0 on PASS or 2 on any other
 * result. Any other arguments open the launcher window.
 */
using System;
using System.Text.Json;
using System.Windows.Forms;

namespace FenviZa.ArenaRebuilt.Bootstrap;

internal static class Program {
 [STAThread]
 private static int Main(string[] args) {
  if (args.Length == 3 && string.Equals(args[0], "--prepare-direct-source", StringComparison.OrdinalIgnoreCase)) {
   // Expects the source path and then the package root. No progress callback is passed.
   var validation = DirectSourcePreparation.ValidateCurrentSourceSession(args[1], args[2], null);
   var diagnostic = validation.Report.Result == "PASS" && validation.Receipt != null
    ? DirectSourcePreparation.Prepare(validation.Receipt, args[2], null)
    : validation.Report;
   Console.WriteLine(JsonSerializer.Serialize(diagnostic, new JsonSerializerOptions { WriteIndented = true }));
   return diagnostic.Result == "PASS" ? 0 : 2;
  }
  if (args.Length == 2 && string.Equals(args[0], "--validate-direct-source", StringComparison.OrdinalIgnoreCase)) {
   var validated = DirectSourcePreparation.ValidatePrepared(args[1]);
   Console.WriteLine(JsonSerializer.Serialize(validated, new JsonSerializerOptions { WriteIndented = true }));
   return validated.Result == "PASS" ? 0 : 2;
  }
  // Main returns 0 after the window closes, whatever the validation or launch outcome was.
  ApplicationConfiguration.Initialize();
  Application.Run(new MainForm());
  return 0;
 }
}
