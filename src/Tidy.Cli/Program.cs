/*
 * Sets up the console, turns Ctrl+C into cancellation, and runs TidyApp.RunAsync, whose result
 * becomes the exit code; any exception that escapes prints recovery advice and exits with 1.
 */
using System.Reflection;
using System.Text;
using Tidy.Cli;
using Tidy.Core;
using Tidy.Windows;

NativeLibraryPolicy.RestrictToSystem32();
if (!Console.IsOutputRedirected && !Console.IsErrorRedirected)
{
    Console.OutputEncoding = new UnicodeEncoding(false, false);
}

using var cancellation = new CancellationTokenSource();
Console.CancelKeyPress += (_, eventArgs) =>
{
    // The first Ctrl+C keeps the process alive and only cancels the token; once cancellation has
    // been requested, a second press is allowed to end the process.
    eventArgs.Cancel = !cancellation.IsCancellationRequested;
    cancellation.Cancel();
};

try
{
    return await TidyApp.RunAsync(
        args,
        Console.Out,
        Console.Error,
        journal => WindowsTidyEngine.Create(journal, null),
        Version(),
        TimeZoneInfo.Local,
        cancellation.Token
    );
}
catch (Exception exception)
{
    await Console.Error.WriteLineAsync("tidy: internal error: " + exception.GetType().Name + ": " + DisplayText.Escape(exception.Message, 1024));
    await Console.Error.WriteLineAsync("tidy: if files were being moved, run 'tidy recover' and then 'tidy history' to see exactly what was done.");
    return ExitCodes.InternalError;
}

// Drops everything from the first '+', so '1.2.3+abc' becomes '1.2.3'; without the attribute the
// version is '0.0.0'.
static string Version() =>
    typeof(TidyApp).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0]
    ?? "0.0.0";
