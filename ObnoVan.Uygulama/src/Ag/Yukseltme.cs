/*
 * Runs a second copy of the same executable elevated through the shell "runas" verb, and exchanges
 * one line each way with it over a private named pipe. The caller's side (YardimciAsync,
 * KomutAsync, BaslatAsync) creates the pipe under a random name before launching, so the child can
 * connect as soon as it starts. The child receives the name on its command line and calls
 * YardimciOku or Oku to connect and read the line. It then calls YardimciYanitla or HazirBildir,
 * which write one reply line and dispose the pipe. Each end checks that the process on the other
 * side runs the same executable file before trusting the line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ObnoVan.Uygulama.Gozetimsiz;

namespace ObnoVan.Uygulama.Ag;

internal static class Yukseltme
{
    /// <summary>
    /// Sent as the first command-line argument, followed by a space and the pipe name.
    /// </summary>
    public const string DevamArgumani = "--devam";

    /// <summary>
    /// These kernel32 imports identify the process at the other end of a pipe and read its image
    /// path.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(
        nint pipe, out uint pid);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(
        nint pipe, out uint pid);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [System.Runtime.InteropServices.DllImport(
        "kernel32.dll", SetLastError = true,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(
        nint h, int flags, StringBuilder ad, ref int boyut);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    /// <summary>
    /// Setting OBNOVAN_YONETICI_DEGIL to exactly "1" forces false. Otherwise the current token's
    /// Administrators role decides.
    /// </summary>
    public static bool YoneticiMi()
    {
        if (Environment.GetEnvironmentVariable("OBNOVAN_YONETICI_DEGIL") == "1")
        {
            return false;
        }
        using WindowsIdentity kimlik = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(kimlik)
            .IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// 32 random bytes always encode to a 44-character Base64 string.
    /// </summary>
    public static string YeniSir() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// TekOrnek is released before launching and reclaimed only when the launch did not start. The
    /// returned task faults unless the child answers "hazir".
    /// </summary>
    public static async Task<(YukseltmeSonucu Sonuc, Task Son)> BaslatAsync(
        DevamBilgisi bilgi)
    {
        TekOrnek.Birak();
        var (sonuc, son) = await KomutAsync(
            DevamArgumani,
            JsonSerializer.Serialize(bilgi), "hazir");
        if (sonuc != YukseltmeSonucu.Basladi)
        {
            TekOrnek.GeriAl();
        }
        return (sonuc, son);
    }

    public static async Task<(YukseltmeSonucu Sonuc, Task<string?> Yanit)>
        YardimciAsync(string arguman, string veri)
    {
        // 12 random bytes give 24 hex digits, so the name cannot be guessed in advance.
        string ad = "ObnoVan-yardimci-" +
            Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        NamedPipeServerStream kanal;
        try
        {
            kanal = KanalOlustur(ad);
        }
        catch (Exception)
        {
            // Without pipe access rules (or with the name taken) nothing can be handed over.
            return (YukseltmeSonucu.Hata, Task.FromResult<string?>(""));
        }
        // The same path launches the child and is later compared against the connecting client.
        string exe = Environment.ProcessPath!;
        var baslatma = YukseltmeSonucu.Basladi;
        try
        {
            // Process.Start runs on the thread pool, so the caller's thread isn't held while the
            // elevated start completes.
            await Task.Run(() => Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = arguman + " " + ad,
                WorkingDirectory = Path.GetDirectoryName(exe)!,
            }));
        }
        catch (System.ComponentModel.Win32Exception wex)
            when (wex.NativeErrorCode == 1223)
        {
            // 1223 is the Win32 ERROR_CANCELLED code, which is raised when the elevation prompt is
            // declined.
            baslatma = YukseltmeSonucu.Reddedildi;
        }
        catch (Exception)
        {
            baslatma = YukseltmeSonucu.Hata;
        }
        // On either failure the unused pipe is disposed, and the reply task is already complete
        // with "".
        switch (baslatma)
        {
            case YukseltmeSonucu.Reddedildi:
                await kanal.DisposeAsync();
                return (YukseltmeSonucu.Reddedildi, Task.FromResult<string?>(""));
            case YukseltmeSonucu.Hata:
                await kanal.DisposeAsync();
                return (YukseltmeSonucu.Hata, Task.FromResult<string?>(""));
        }

        // On success the conversation continues in the background, and the caller awaits the reply
        // through the returned task.
        return (YukseltmeSonucu.Basladi, Task.Run(() => KonusAsync(kanal, exe, veri)));
    }

    private static async Task<(YukseltmeSonucu, Task)> KomutAsync(
        string arguman, string veri, string beklenen)
    {
        var (sonuc, yanit) = await YardimciAsync(arguman, veri);
        // An empty reply becomes a generic failure message, and any other mismatch uses the reply
        // text as the message. If the reply task itself faulted, reading t.Result rethrows that
        // fault.
        return (sonuc, yanit.ContinueWith(t =>
        {
            if (t.Result != beklenen)
            {
                throw new InvalidOperationException(
                    t.Result!.Length > 0 ? t.Result
                        : "Yönetici olarak açılan program hazır olamadı.");
            }
        }, TaskScheduler.Default));
    }

    /// <summary>
    /// Full control goes to the current user SID and the built-in Administrators group, and no
    /// other access rules are added.
    /// </summary>
    private static NamedPipeServerStream KanalOlustur(string ad)
    {
        using WindowsIdentity kim = WindowsIdentity.GetCurrent();
        var guvenlik = new PipeSecurity();
        guvenlik.AddAccessRule(new PipeAccessRule(
            kim.User!, PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        guvenlik.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(
                WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        // maxInstances 1 makes creation fail if the name is already taken and allows no second
        // server.
        return new NamedPipeServerStream(
            ad, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            4096, 4096, guvenlik);
    }

    /// <summary>
    /// One 60-second token covers connecting, writing and reading. If the child never connects or
    /// replies in time, the task faults with a cancellation.
    /// </summary>
    private static async Task<string?> KonusAsync(
        NamedPipeServerStream kanal, string exe, string veri)
    {
        using NamedPipeServerStream _ = kanal;
        using var zaman = new CancellationTokenSource(
            TimeSpan.FromSeconds(60));
        await kanal.WaitForConnectionAsync(zaman.Token);
        // The client's process is checked before any data is written, so an unexpected connector
        // receives nothing.
        if (!GetNamedPipeClientProcessId(
                kanal.SafePipeHandle.DangerousGetHandle(), out uint pid)
            || !AyniExeMi(pid, exe))
        {
            return "Devam kanalına beklenmeyen bir süreç bağlandı.";
        }
        // Newlines become spaces because each message must fit on one line.
        await kanal.WriteAsync(
            Encoding.UTF8.GetBytes(veri.Replace("\n", " ") + "\n"),
            zaman.Token);
        await kanal.FlushAsync(zaman.Token);
        using var okuyucu = new StreamReader(kanal, Encoding.UTF8, true,
            bufferSize: 1024, leaveOpen: true);
        // If the stream ends with no reply line, the result is "", which KomutAsync treats as
        // failure.
        return await okuyucu.ReadLineAsync(zaman.Token) ?? "";
    }

    /// <summary>
    /// This is the child's side. It connects within 10 seconds, verifies the server's executable
    /// and reads one line. On success the pipe stays open, and the caller must reply with
    /// YardimciYanitla. Any exception yields null.
    /// </summary>
    public static (string Veri, NamedPipeClientStream Kanal)? YardimciOku(string ad)
    {
        try
        {
            var kanal = new NamedPipeClientStream(
                ".", ad, PipeDirection.InOut, PipeOptions.Asynchronous);
            kanal.Connect(10_000);
            if (!SunucuAyniExeMi(kanal))
            {
                kanal.Dispose();
                return null;
            }
            // leaveOpen keeps the pipe usable for the reply after reading.
            var okuyucu = new StreamReader(kanal, Encoding.UTF8, true,
                bufferSize: 1024, leaveOpen: true);
            string? veri = okuyucu.ReadLine();
            if (veri is null)
            {
                kanal.Dispose();
                return null;
            }
            return (veri, kanal);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Write errors are ignored, but the pipe is disposed in every case.
    /// </summary>
    public static void YardimciYanitla(NamedPipeClientStream kanal, string yanit)
    {
        try
        {
            kanal.Write(Encoding.UTF8.GetBytes(yanit.Replace('\n', ' ') + "\n"));
            kanal.Flush();
        }
        catch
        {
        }
        finally
        {
            kanal.Dispose();
        }
    }

    /// <summary>
    /// This works like YardimciOku, but the line is deserialized as DevamBilgisi. A missing line or
    /// JSON null yields null, and malformed JSON throws into the catch.
    /// </summary>
    public static (DevamBilgisi Bilgi, NamedPipeClientStream Kanal)? Oku(
        string ad)
    {
        try
        {
            var kanal = new NamedPipeClientStream(
                ".", ad, PipeDirection.InOut, PipeOptions.Asynchronous);
            kanal.Connect(10_000);
            if (!SunucuAyniExeMi(kanal))
            {
                kanal.Dispose();
                return null;
            }
            var okuyucu = new StreamReader(kanal, Encoding.UTF8, true,
                bufferSize: 1024, leaveOpen: true);
            string? satir = okuyucu.ReadLine();
            var bilgi = satir is null
                ? null
                : JsonSerializer.Deserialize<DevamBilgisi>(satir);
            if (bilgi is null)
            {
                kanal.Dispose();
                return null;
            }
            return (bilgi, kanal);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// "hazir" is the exact text BaslatAsync expects. Any other reply makes its task fault.
    /// </summary>
    public static void HazirBildir(NamedPipeClientStream kanal, bool hazir)
    {
        try
        {
            kanal.Write(Encoding.UTF8.GetBytes(hazir ? "hazir\n" : "hata\n"));
            kanal.Flush();
        }
        catch
        {
        }
        finally
        {
            kanal.Dispose();
        }
    }

    /// <summary>
    /// The server is verified against this process's own executable path.
    /// </summary>
    private static bool SunucuAyniExeMi(NamedPipeClientStream kanal)
    {
        return GetNamedPipeServerProcessId(
                   kanal.SafePipeHandle.DangerousGetHandle(), out uint pid)
            && AyniExeMi(pid, Environment.ProcessPath!);
    }

    /// <summary>
    /// The paths are compared as full paths, ignoring case. If MainModule throws a Win32Exception,
    /// the fallback opens the process with 0x1000 (query-limited information) and reads its image
    /// name.
    /// </summary>
    private static bool AyniExeMi(uint pid, string exe)
    {
        try
        {
            using Process surec = Process.GetProcessById((int)pid);
            return string.Equals(Path.GetFullPath(surec.MainModule!.FileName!),
                                 Path.GetFullPath(exe),
                                 StringComparison.OrdinalIgnoreCase);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            nint h = OpenProcess(0x1000, false, pid);
            if (h == 0)
            {
                return false;
            }
            try
            {
                // The buffer holds 1024 characters. boyut passes that capacity in and receives the
                // written length back.
                var ad = new StringBuilder(1024);
                int boyut = ad.Capacity;
                return QueryFullProcessImageName(h, 0, ad, ref boyut)
                    && string.Equals(Path.GetFullPath(ad.ToString()),
                                     Path.GetFullPath(exe),
                                     StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                // The handle is closed whether or not the query succeeds.
                CloseHandle(h);
            }
        }
        catch (Exception)
        {
            return false;
        }
    }
}
