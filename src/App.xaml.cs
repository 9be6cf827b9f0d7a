using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Scany.Imaging;

namespace Scany;

public partial class App : Application
{
    [DllImport("kernel32.dll")]
    private static extern bool TerminateProcess(IntPtr process, uint exitCode);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    /// <summary>Логирует необработанные исключения из обработчиков и показывает их текст,
    /// не закрывая программу.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Registered before the --pdf2png branch so both modes log dispatcher exceptions. Handled
        // keeps the process running after the message.
        DispatcherUnhandledException += (_, args) =>
        {
            WriteErrorLog(args.Exception);
            MessageBox.Show(args.Exception.Message, "Scany", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };
        // Перезапуск без формы: --pdf2png <pdf> <dir> <dpi> — PDF в PNG-страницы и выход.
        if (e.Args.Length >= 3 && e.Args[0] == "--pdf2png")
        {
            Shutdown(RunPdfToPng(e.Args[1], e.Args[2], e.Args.Length > 3 ? e.Args[3] : "300"));
            return;
        }
        new MainWindow().Show();
    }

    /// <summary>Растеризация PDF в PNG-страницы. Код возврата: 0 — успех, 1 — ни одной
    /// страницы, 2 — ошибка (текст ошибки пишется в error.txt в папке вывода).</summary>
    private static int RunPdfToPng(string pdf, string outDir, string dpiText)
    {
        try
        {
            // Non-numeric text falls back to 300. Numbers are clamped, so "20" becomes 50 and
            // "5000" becomes 1200.
            int dpi = int.TryParse(dpiText, out var d) ? Math.Clamp(d, 50, 1200) : 300;
            // Runs on the thread pool so blocking here cannot wait on the UI dispatcher that the
            // async work may need.
            int n = Task.Run(() => PdfRenderer.ConvertToPngAsync(pdf, outDir, dpi, true)).GetAwaiter().GetResult();
            return n > 0 ? 0 : 1;
        }
        catch (Exception ex)
        {
            // The output folder may not exist yet. A failure writing error.txt is ignored, so the
            // caller still gets 2.
            try { Directory.CreateDirectory(outDir); File.WriteAllText(Path.Combine(outDir, "error.txt"), ex.ToString()); } catch { }
            return 2;
        }
    }

    /// <summary>Если использовался рендерер PDF — завершить процесс принудительно.</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
        if (PdfRenderer.Used)
        {
            // Only after the renderer was used, end the process at once with the application exit
            // code.
            TerminateProcess(GetCurrentProcess(), (uint)e.ApplicationExitCode);
        }
    }

    private static void WriteErrorLog(Exception ex)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Scany");
            Directory.CreateDirectory(folder);
            // Overwrites the file, so only the latest error is kept.
            File.WriteAllText(Path.Combine(folder, "last-error.txt"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Scany {typeof(App).Assembly.GetName().Version}\n{ex}");
        }
        catch { }
    }
}
