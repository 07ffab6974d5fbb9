/*
 * Starts the desktop program in one of three ways chosen by its command-line arguments: a
 * developer-key check that only sets an exit code, the headless screen render, or the normal run.
 * The normal run installs crash logging, sets the language and shows a splash, then StartMain
 * builds one ShellViewModel and wires its callbacks to the settings file, the keyring, the cloud
 * and licence clients, printing and updates before starting it. Start-up failures are sorted: a
 * database schema newer than this build ends the program, connection failures lead to a connection
 * form or a local-or-cloud choice, and anything else shows a message and exits with 1. The static
 * helpers below read build metadata, log crashes, launch installers, and lay out and save window
 * snapshots for the render mode.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Npgsql;
using PublishingERP.Domain;
using PublishingERP.Persistence;
using PublishingERP.Presentation;
using PublishingERP.Printing;

namespace PublishingERP.Desktop;

public partial class App : System.Windows.Application
{
    private const string RenderLogo =
        "iVBORw0KGgoAAAANSUhEUgAAAIAAAACACAYAAADDPmHLAAARZ0lEQVR42u2de3BcV33HP+fce/fuancVPfwmjh9xHBJMbAfb8SQE86gJYQwYMkopZih/gaHDlKbTQguDUGk7FGZIZ0ghZDpteTghcQYySWioAyQkITgxEOdhx7Ed27EdO35JslYr7X2d0z/uvauHJUurh23F5zMj/aHdvXv2/L7n9/udcyV9wWAwGAwGg8FgMBgMBoPBYDAYDAaDwWAwGAwGg8HwpkJM0WtfjOgLf4itrZLWNTZam+BPePi1oHWNTWurvPBWaTqotjZV/VlLi0Vjo9vklm0TvbHT7uVDOjo8Nm+Ozjrf500ALS1WOrj8X33i7VLLP0NyPRGLEMxEkJ8KyeuCLdCaMvAGUryK0k8r5Jby9360Y/Dcnx8BtLZK2tpUfuOtS6TI/KOQukW4ro3WoBRa6alRui5wFQgpQEoQAu15AYh7Ix1+s/y9n+4YrwjGLoD7Wixu3RwVP/fxT2Jn7pCOfYn2fIAQEHEfIIRpBSei9dMaIdLVZAs3gwrCTqWCz5X/456fprE4dwJIVn5x44a/E1nnW0QRRDpEYJnu/xxIQusIS9pIifbDvy19f9N3xpoJag9W8kaFz32iRWYy9xFFEUoJhBhXdyoQCAFCCAQirX/oQSWk7zGNArTW6So5Z8VGpN+T8UoAIUYYb/yYSsY77tFqrRACbFsq37+1+/t3bx6LCMQYVr4ubtywGEtsE1IUiJQeS/CFEMgk2JFWRFFEqBR+FKLCELSu1j0pJBodB1up+DHLwpIWjmVhSVn9AlA6ee5EBj0ZL0CkVPUriCIiFUEUxSKQsipipZOxKhV/DtsmY9nYlsSSFlbyucY8Xq0VliW00iU8f2XpP+/dQ2urqGV3YI8pBUm+Jt1MUVf8ECHsWidRa40fhXhBQBSGZN0s9bkcM+sbuGLGLBbNmE1zoYjrZMg6Nq7toLSmEvh4QUDZ9zjS2c5rp07y2qnjnCyV6A18OsrdgKAuk8GxbSwhiMYhBiFEfA2lCcKQHt8HNPW5OgpulmnFIvOaZzCveRpzGprIZ1xcxyHrZJBCUAkCvDDEC3xOdnex9/gx9hw/wrGu05R6e6l4FSzbxnUcMpaNEKI2MQghiVQos5l6rdVXgL+sdVGP/smtSNpQxb/ecKUIeREh7CSLidG8iZQSPwwpexUsy+LShiaumTufFfMWcu28hSy7bAHTC/W4jlNTkCpBQEe5m9faT7D90AGeeGUnz+zfw5GOdiq+R9Z1yTmZ6sodDWkm6Q18Kp5HznWZ09DEdQsXc+Piq1g+dz6XNU+nsa5AdgzjPVE6zfaDB3ju4D62HXiV5w8d4MjpDqIoIu9mydg2SunRlgmdlMRQCXVN9x337EpjNcEZoFVCmyLQ64TrOtrzI4SwRlPblVaUenqY09jI+uXXsW7pO1h79TU0F4pDviZSqm8ViL4Ncf8DUSklUgiyjsPshkZmNzSyeuFiNq55P509ZZ7Zt4fHdr3EA9u3sfuN15FCkHez2FIOmRXS1R4qRVdvD1prFs+aw/rlq3jvW9/OygWLaKjLDzlepRVK6UFLqlr4+64vJVnHYW7TNOY2TeNDy1YAcLK7i0d3vsAvtv+Rx3fv4GhnB3nXrZa+EadY6UhkXUdUKjcDuzj6GQvuUhObAbQWCKHrP7/hQeFmPqT9IAKskVKoUhFSWnz55o/y6RvezaxLGgc8J1QqzhCi9l2jTr/3a7AsEdfglK5KLw9t38bdW5/kqb276OrtIZdxyToOKskIUkoqQUCv71Gfq+OdV1zFhtU3sm7pCuqzuX5ToIm0qvYuqThrG3M8XqXj0NpyYPt09HQH//3UY/zbL3+OVhop5cglQRMK17GVF/ys9L2f3JLGaiIFEMu5pcUqTs9sE7a9nDBUIzV/Ukq6K718u+VTfHHtugENmhRiQKDS7a5OJlprnTTaZz4nFZdIBTNIOFon3Xa/dA7whwOvcu+2p/nZH7ey78Qb1OfqYpH09nD5jFnc8o7V3LryBt4xb+GAbEQi0BHHO9RYkoCPZrz9G83btzzE32/+MYVcrirUszaDti11EG4vnfRXJDsBMZpTuNoE8JnP1BXt7r3CsmcTRXrAjAzxglArCm6WF9tupylfOCMg6QcfaiXUilIKPUQmSd+j//sePd3Bd7Y8xJ2Pb0Eg2Pjutdx204eZVd9QDa5SakDQ04Arras9zXjon/n6T2OU/Px4qYulX7+Nsu9hC3n2SMa7Aamj8GgpLCzirrt6RiuAmnYBTW7ZDiKZTyQ9UoeKVuBIi6zjYA2RytK6m07wqe4Sr508zqsnjnGw/STdXgUv8On1faSU5JwM2UyGxro885qmM7d5Gpc2NlOfzZGx7TMmWCYrKn2PNPvMvqSRb7d8ivXLVyEQXL/oyr7JT1/Tb0uptI4F2u9afhjS1dvD4c52Dp06ycH2E7T3lKn4Pr2Bj1KKXCaD62QouFnmNU1j4YyZzG+eQXOhOKzgU0HkXRfHstHaAymqmW/YWhvLP9/klu32GmI66Xfq9LCi1RwvdfHE7h08d/AA2/bt4eU3DtPtefR4HkHgxx86WdGk6T85H3AzGXJOXMvnNDaxeuFiblh0JWsWv423NDZVJ1jpNIXLanbQSda5YdFbq0EWg7LTGa8DXu9o57e7d/DUnl08s283Rzo74t4h8PB8v7rfP2O8QuA4Gepcl4LrctXsS1m54AqWX7aANYuvZnqx/mzJdFI557dqdVLrSl6Fd3/ra7zyxhG0irDteL8vZax+mcudqaC+vE6kNZGKKFVCdrx+kD/t38tdv93CtEI9S+fO431XvZ2WFdczf9qMapD7rzCRpHlEHOS+wOtq4AH2nzzO5j88za93vsALhw9yoruLKAxxMxlsaSU7kQx1GbcviEOMWSlFpBWdPT08/soOfrXjeYS0uHLWHJ756jepz+Ym/PDqghRA/3np7CmTd+PDkyhSScMUp1wVjXyiKZNTQseyyGey8Xaz0suvXn6R/3vxOW5/9GE+vGwln77+Pay+fHE1zacrfXAdj7TCSgL/+1d38z+/e4wHt2/jjc52bCs+sCm6WWQ2PbBJj+ZjQY44XgTSkjiWjVUn8YKAzp7yeb15cl5/WcO2LJTWhFE0JvXr6r0RUDoWjC0tiq6NzEJXby8/eHwLm37/BOuvXcWXP/gx3jZn7vAHQELy0usH+eYjP+eBPz1L2auQd7M0FYrxfQelqz3BeG7saTQ6SnoLy4KLVQCTkfLSewZKxwJryhcIlWLT1id55MXtfOF9N/OVdbdgSWvQ4VPEPz90P9/9zSN0lLspZnM05eNbHaFSU2oOakHyJkbrvuA15gt0exW+s+Vhen0/TrtJkyaAXt/n9kcfpux5NCZb1lCpc3iP0QhgUomUwrYsGurqhn1OQ10e27JGfc/ACGAKZoSzBXfAPQgjAIMRgMEIwGAEYDACMBgBGIwADEYABiMAgxGAwQjAYARgMAIwGAEYjAAMRgAGIwCDEYDBCMBgBGAwAjAYARiMAAxGAAYjAIMRgMEIwGAEYDACMBgBGIwADEYABiMAgxGAwQjAYARgMAIwGAEYjAAM554Lxtj5YvMNNAIg/m/dtrQQQhBG4RTzDYzG5RtoSzv+d/NSXrwCKPX20lU6Ta4uTzGbnQK+gR7AxPgGVipUespVUV10AhAIblqylCtnzmHlgkUT5hv45O6XeWbfbl4f5BsohCCIRueqmtrbDPYNXJ34Bi6dO5954/UNPHSAbfv3svvYEc6nw/Y5F0DqqpHPuvz0s7cN+ZxJ8Q2UEtd2BtjCDBV4iF3ElFKT7xu4dAX9uxeR2NlcNBkAIFQRAjHA7csaZV0czjewoS7PTUuWcdOSZXxl3S08uH0bdz/zFI/veon2cvew10sf+8CS5fzFde/kQ0tXUByFb6AUEjlK34eBvoE67oEupgxwxgCSmavasjE230CJQIq+QKWuHsVsjg2r38WG1e/i2f17efj5Pwxp0CSE4La161i3bAUr5y8akI2gz2vIFgPHe4b58yh9A63zXPsvCAGc4RvYb4JqZbBvYNWOrp9v4KoFi1i1YNEZ5Qig4GZpW//xAYHvbx+n+12r6hs4jvEO5xv45hFA4g7qhyEdPWXqMm715CnSGiv54P19A9vL3ew/cYx9I/gGNtXluax5elxLG5spjto3UMU7yGFKTOwbGDuGjcY3sFTp5VDHKQ61n+TgqeF9A4tulsuaprFw+kzmT59Jc74wwDcwNZ2yEvdwkgY0UFFiCainngA0sWdPe7nEpq1P8g8f/GjfmyaTeKyrkyd272T7wQM8W6NvYDbjknUy5ByH2aP2DZRn9Uqt1TfwaGcHvUFAJfCp+F5NvoGrFlzBsssW8K7FVzGzvqE6J6nANm19kvZSF4Vc3cjWseM+1Brd83TTFzbUB5E4JCxRnxRZMVLHHymFLSVf/uBH+fiqdxIpxRO7d7Jlx/M8tedljp7uJAx8bMdJfAMllhB9ByRDePClqVgpFbuOqQjP97Ftu59v4DW0rLye+c3Tqys5reVnLSWDnrf/5HHu2/Y0v3n5RV44/NqQvoHpjmQ0voFKabwwIAwCbCfD7EsauHHxVbz/6qXcuPhqLqmr40e/e5xvPHw/QRhiWdZodgYaKYSOdJdj6bnt393UxWR4B9cqgLTbj7Si1/doKhRBw6lyCaUUeTeLY8WnYUrpqm+grkm9opq2lY5P5iphQBSGzG5sGtI3cKi6O9hjeDjfQMeKgz7AN7CW8SY7CCkFKjlJLHsVpJQ054vYlsWJrtOx3e7ogn9hCyAVgZSCIAoBgZN45U3KkS0iObYFLwwpexUKbpb1167iSzd/jCVvmVvtEdJ0G6U1Hob0DXRtB4VGpyKdpCPmIPFPdCy77+h7tBV3jAI4J7sAjSZSuurKOZmuXMP5Bv5k65P88qXn+eyatXxx7TqmFYoDepITpS7+/dGHueu3j3KyXKI+9Q1MSsxk7oRS11EruZeQ9h9vum3gub4JprUmTCa3sS5PJfD5l4fu5/4/buUL7/0A65dfh0bzwHPPcsevH+GVo4cp5OporMsTKTWphpHDzs85PgkcQwngsLBksZYScKGQbjvLvocfhswoXgLA8dJpMrZDPpMZ182j83mkEpcAVXIsLp20EtDu5cOi3d0NoohWYzoAOd8HT6HW5BK3726vAsSGkf1dRqccWicnLLq73SuEtby0tpvRHR0eiONJ4Kesw6JKDCRtaWHL2ClUTW3DSB3HRByPYzTxAtBoLdi8ORKIw8KSIMSUt9hMfLyZ8gihhSURiMNs3hyhtRjtAh19Bvj616140tRjnIdmxTBSCQAt9G/6x2qCS0CbAtBS/0J7QYgQciqXgTdT+BFCai8ItVD/2z9WEyuANhStrbL7jnt2KfSPhZsRaCIz/+c9/JFwM0Khf9x9xz27aG2VtDEJAuhXcQLpf0P5fjuWtNBamSict9SvsKStfL8jcOx/Gsu2vPZ9XEuLxebNUeHzn/iIdDIPEIYqueNl/sbgXAdfCpCW1H74kdKdmx5MY1PLZaya33jnTk1Li+X/8N6XM9deXRaOcxNCCJQOk1/fESY6k7150RGWZWFJof3wb0p3bvrhWII/NgGkIrivxfK/dO/v7Guv3iUt6z0i4xSIIgGEySCh+ntzhnGEO27zhVCAAiyRdaVWql170ae6f7Dpv8YafMa9WltbJW1tqrix5Uohna8i5J8LN+OkfwyhlTYbhfFv8hFSVP9IRntegOYerfjX0p2bXkljMParj5d+6stv/OQSKVmLFNej9OXALAR5o4FxREdTRnMMi70onlaKR8t3/uSlwXN//gSQZgJggBJbWiwaG90mt2ybSI6ddi8f0tHhDQj0UPN9QdDaKmldYydHkYaJ7foFrWvsavAnMMlMZgIzTHA7aDAYDAaDwWAwGAwGg8FgMBgMBoPBYDAYDAaDwWAwnJX/Bw7zp9fVV3oWAAAAAElFTkSuQmCC";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        // Detected before any branch, so the key check, the render and the normal run all read the
        // same Face.Current.
        Face.Detect();
        // The check runs before any window or any state file, and shows no message box: the caller waits for an exit code.
        // Exit 0 unlocked, 2 refused, 3 this build has no key.
        if (Array.IndexOf(args, "--check-devkey") >= 0)
        {
            // The access gets the build's stamped key; when it is not configured the exit code is
            // 3 and no password is tried.
            var access = new DeveloperAccess(new SystemClock()) { Key = DevKey };
            // The password comes from an environment variable rather than the arguments; an unset
            // variable reaches TryUnlock as null, and only a result of Unlocked gives exit code 0.
            var supplied = Environment.GetEnvironmentVariable("BRIDERIX_DEV_PASSWORD");
            Shutdown(!access.IsConfigured ? 3 : access.TryUnlock(supplied) == DeveloperUnlock.Unlocked ? 0 : 2);
            return;
        }
        // The pattern captures the index and also requires a following argument: for ["--render",
        // "out"] i is 0 and 1 < 2, so "out" is the target folder, while "--render" as the last
        // argument falls through to the normal run.
        if (Array.IndexOf(args, "--render") is var i and >= 0 && i + 1 < args.Length)
        {
            // "segoe" keeps the window's default font; the key is also written into every snapshot
            // file name.
            var font = Arg(args, "--font") ?? "segoe";
            // The font resource is swapped before any window exists, so every rendered page picks
            // it up; an unknown key throws here.
            UseFont(font, Arg(args, "--font-dir"));
            // RenderScreens' 0 or 1 becomes the process exit code.
            Shutdown(RenderScreens(args[i + 1], font));
            return;
        }
        // The splash opens before anything that could stall on a connection: WPF shows no window until OnStartup returns.
        HandleCrashes();
        // The language is set before the splash so its texts, and any error box below, come out in
        // the chosen language.
        Texts.SetLanguage(AppSettings.Load().Language);
        var splash = new SplashHost();
        // The "as" cast passes null when the resource is not a FontFamily.
        splash.Show(Resources["AppFont"] as System.Windows.Media.FontFamily);
        StartMain(splash);
    }

    /// <summary>The rest of start-up, once the splash is up.</summary>
    private void StartMain(SplashHost splash)
    {
        // Everything up to the main window sits in this try, so any failure ends in the message
        // box and exit code 1 at the bottom.
        try
        {
            var settings = AppSettings.Load();
            // Parsed once here; it seeds both the shell's database admin and the connection form
            // offered on failure.
            var address = ServerAddress.Parse(settings.ConnectionString);
            var options = new DesktopOptions(settings);
            // admin is a local function declared further down; C# lets it be called before its
            // declaration.
            var shell = new ShellViewModel(admin(address), settings.Database, new SystemClock(), options)
            {
                Print = new PrintService(new QuestPdfPrinter(), new OpenAfterSave(options)),
                LoginVault = new DesktopLoginVault(settings),
                Face = Face.Current,
                Updates = Uri.TryCreate(string.IsNullOrWhiteSpace(settings.UpdateUrl) ? "https://updates.erp-vendor.example/latest.json" : settings.UpdateUrl,
                           UriKind.Absolute, out var feed) && feed.Scheme == Uri.UriSchemeHttps
                    // The main face takes the generic build; every other face asks for its own.
                    ? new UpdateService(new HttpUpdateSource(feed), AppVersion, Path.Combine(Path.GetTempPath(), "PublishingERP-Updates"),
                        Face.Current == "main" ? null : Face.Current) : null,
                LaunchInstaller = RunInstaller,
                ProgramVersion = AppVersion,
                ProgramBuildDate = BuildDate,
                SettingsFolder = Path.GetDirectoryName(AppSettings.FilePath),
                PosStore = new FilePosStore(Path.Combine(Path.GetDirectoryName(AppSettings.FilePath) ?? Path.GetTempPath(), "pos-state.json")),
                PrintPosReceipt = ThermalPrinter.Print,
                CoverImaging = CoverImaging.ToJpeg,
            };
            // The same build-stamped key as the --check-devkey path.
            shell.Developer.Key = DevKey;
            // The help page: that build's site when the feed names one, else the default update site.
            if (Uri.TryCreate(string.IsNullOrWhiteSpace(settings.UpdateUrl) ? "https://updates.erp-vendor.example/latest.json" : settings.UpdateUrl,
                              UriKind.Absolute, out var updateSite))
                shell.OpenHelp = () =>
                {
                    // A missing browser handler raises Win32Exception, which is swallowed so the
                    // help button simply does nothing.
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(HelpSite.From(updateSite).AbsoluteUri)
                        { UseShellExecute = true });
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                    }
                };
            // One device identity is shared by the cloud client and the licence client.
            var device = DeviceInfo.Current(settings);
            shell.CloudFactory = () => new CloudClient(new System.Net.Http.HttpClient
                {
                    BaseAddress = new Uri(settings.CloudUrl.EndsWith('/') ? settings.CloudUrl : settings.CloudUrl + "/"),
                    Timeout = TimeSpan.FromSeconds(90),
                }, new SystemClock(), device,
                $"{AppVersion.Major}.{AppVersion.Minor}.{AppVersion.Build}", Face.Current);
            // Posts work from background calls to the UI thread without waiting for it to run.
            shell.Dispatch = action => Dispatcher.BeginInvoke(action);
            // Without production keys the shell gets no Licensing at all, unlike the render which
            // uses the same test.
            if (LicenseKeys.Production.Count > 0)
                shell.Licensing = new LocalLicensing(options, new SystemClock(), LicenseKeys.Production, device,
                    $"{AppVersion.Major}.{AppVersion.Minor}.{AppVersion.Build}", () => new LicenseClient(new System.Net.Http.HttpClient
                    {
                        BaseAddress = new Uri(settings.CloudUrl.EndsWith('/') ? settings.CloudUrl : settings.CloudUrl + "/"),
                        Timeout = TimeSpan.FromSeconds(15),
                    }), Face.Current);
            // The cloud may say where it lives now.
            shell.CloudAddressChanged = cloud =>
            {
                if (cloud.AbsoluteUri == settings.CloudUrl)
                    return;
                settings.CloudUrl = cloud.AbsoluteUri;
                settings.Save();
            };
            // Lets the shell build an admin for any server address it is given, with the same pool
            // clearing and tools folder.
            shell.AdminFor = admin;
            shell.AppRoleSaved = app =>
            {
                // Read before the settings are overwritten, so the old login's keyring entry can
                // still be found below.
                var previous = ServerAddress.Parse(settings.ConnectionString);
                // The password goes to the keyring, not into settings.json.
                settings.ConnectionString = (app with { Password = null }).ConnectionString(null);
                settings.Save();
                // Without a new password the keyring keeps whatever it already held for that
                // login.
                if (app.Password is { } given)
                    AppSettings.SavePassword(app.Host, app.Port, app.User, given);
                // A different login does not keep the earlier one's saved password.
                if (!string.Equals(previous.User, app.User, StringComparison.OrdinalIgnoreCase))
                    AppSettings.ForgetPassword(previous.Host, previous.Port, previous.User);
            };
            shell.LocalStartFailed = localStartFailed;
            // Remembered only once local start has worked.
            shell.LocalStarted = () =>
            {
                // The flag is written only on the first success, so later starts do not rewrite
                // the settings file.
                if (settings.LocalConnected)
                    return;
                settings.LocalConnected = true;
                settings.Save();
            };
            try
            {
                shell.Start();
            }
            catch (SchemaTooNewException)
            {
                // The database was already upgraded by a newer copy of the program.
                splash.Abort();
                // Shown after the splash is aborted so the box is not hidden behind it; the
                // program then stops with 1 rather than opening on that database.
                MessageBox.Show(Display.WindowsDigits(Texts.Get("Update.SchemaTooNew")),
                    Texts.Get("App.Title"), MessageBoxButton.OK, MessageBoxImage.Warning,
                    MessageBoxResult.OK, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                Shutdown(1);
                return;
            }
            catch (Exception ex) when (startFailed(ex))
            {
            }

            // Created only after Start, so the window's first binding sees the page Start or the
            // failure handling left current.
            var window = new MainWindow { DataContext = shell };
            MainWindow = window;
            window.Show();
            // Show() does not always bring the window to the front.
            window.Activate();
            // The splash is closed after the main window is up, so there is no moment with no
            // window on screen.
            splash.Finish();

            // A new admin per call; ClearPools hands it Npgsql's pool clearing.
            DatabaseAdmin admin(ServerAddress server) =>
                new(connectionString => new NpgsqlConnection(connectionString), server, settings.ServerToolsDir)
                { ClearPools = NpgsqlConnection.ClearAllPools };

            // Used as the connection form's callback: null means connected, a string is the
            // message to show under the form.
            string? connect(ServerAddress entered)
            {
                try
                {
                    var probe = admin(entered);
                    // Probing the maintenance database tests the address before anything is saved,
                    // so an address that cannot connect is never written to settings.
                    probe.Exists("postgres");
                    settings.ConnectionString = (entered with { Password = null }).ConnectionString(null);
                    settings.Save();
                    if (entered.Password is { } given)
                        AppSettings.SavePassword(entered.Host, entered.Port, entered.User, given);
                    // The shell switches to the admin that just answered.
                    shell.Reconnect(probe);
                    return null;
                }
                catch (Exception failure) when (failure is not DomainException)
                {
                    // Failed connecting, not a rule broken: shown under the form.
                    return failure.Message;
                }
            }

            bool localStartFailed(Exception failure)
            {
                // These exception types count as a failed connection; any other type returns false
                // and reaches the outer message box.
                var connectionFailure = failure is DbException or System.Net.Sockets.SocketException or InvalidOperationException or TimeoutException;
                if (!connectionFailure)
                    return false;
                // The form starts from the address in settings together with the failure's
                // message, and retries through connect.
                shell.ShowConnection(new ConnectionViewModel(address, failure.Message, connect));
                return true;
            }

            // A copy that never reached a local server, and can reach a cloud, is offered the choice between them instead.
            bool startFailed(Exception failure)
            {
                // Once this copy has reached a local server, or when there is no cloud factory, a
                // connection failure leads to the connection form as usual.
                if (settings.LocalConnected || shell.CloudFactory is null)
                    return localStartFailed(failure);
                var connectionFailure = failure is DbException or System.Net.Sockets.SocketException or InvalidOperationException or TimeoutException;
                if (!connectionFailure)
                    return false;
                // The same connection-failure test, but the answer is the choice between local and
                // cloud instead of the form.
                shell.ShowModeChoice();
                return true;
            }
        }
        catch (Exception ex)
        {
            // Any failure before the shell comes up gets a message; the splash is dismissed first so it does not cover it.
            splash.Abort();
            // Digits and right-to-left reading are applied as in the schema message above.
            MessageBox.Show(Display.WindowsDigits(ex.Message), Texts.Get("App.Title"), MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
            Shutdown(1);
        }
    }

    /// <summary>Where an unhandled exception is written so a user can send it (HandleCrashes).</summary>
    public static string CrashLogPath => Path.Combine(
        Path.GetDirectoryName(AppSettings.FilePath) ?? Path.GetTempPath(), "crash.log");

    /// <summary>Logs what neither the shell nor the pages catch; on the UI thread it also tells the person where the log is.</summary>
    private void HandleCrashes()
    {
        // Handled = true keeps the program running after an error on the UI thread; the log is
        // written before the box, so it exists even if the box fails.
        DispatcherUnhandledException += (_, e) =>
        {
            LogCrash("ui", e.Exception);
            e.Handled = true;
            try
            {
                // The message names the log path, so the person knows what file to send.
                MessageBox.Show(Display.WindowsDigits(Texts.Format("Crash.Message", Environment.NewLine, e.Exception.Message, CrashLogPath)),
                    Texts.Get("App.Title"), MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK,
                    Texts.IsRightToLeft ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : MessageBoxOptions.None);
            }
            catch
            {
                // Nothing to tell the person with - the log above already has it.
            }
        };
        // This handler only logs; a non-Exception object arrives as null and is logged with an
        // empty body.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogCrash("domain", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // SetObserved marks the task's exception as seen once it is in the log.
            LogCrash("task", e.Exception);
            e.SetObserved();
        };
    }

    private static void LogCrash(string source, Exception? ex)
    {
        try
        {
            var version = AppVersion;
            // Each entry is a UTC timestamp ending in Z, the three-part version and the source in
            // brackets, then the exception on the next line, with a blank line between entries;
            // AppendAllText creates the file the first time.
            File.AppendAllText(CrashLogPath,
                $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z  {version.Major}.{version.Minor}.{version.Build}  [{source}]{Environment.NewLine}{ex}" +
                $"{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // Never throw out of the handler: a log that cannot be written must not turn one crash into two.
        }
    }

    /// <summary>This build's version, so a user can say which one a report came from.</summary>
    public static Version AppVersion => typeof(App).Assembly.GetName().Version ?? new(1, 0, 0);

    /// <summary>Stamped at build time as assembly metadata.</summary>
    public static DateOnly? BuildDate
    {
        get
        {
            // Reads the "BuildDate" assembly metadata entry; when it is absent or not in
            // yyyy-MM-dd form, the date is null.
            var stamped = typeof(App).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                .OfType<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BuildDate")?.Value;
            return stamped is not null && DateOnly.TryParseExact(stamped, "yyyy-MM-dd", out var date) ? date : null;
        }
    }

    /// <summary>Stamped at build time as assembly metadata; null when this build has no developer key (DeveloperAccess).</summary>
    public static string? DevKey
    {
        get
        {
            var stamped = typeof(App).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                .OfType<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "DevKey")?.Value;
            // An empty stamp counts as no key, the same as a missing one.
            return stamped is { Length: > 0 } ? stamped : null;
        }
    }

    /// <summary>Runs the downloaded installer elevated and closes this process, so its files are not held open while they are replaced.</summary>
    private void RunInstaller(string path)
    {
        // "runas" asks Windows for elevation; the arguments are handed to the installer unchanged.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS")
        { UseShellExecute = true, Verb = "runas" });
        // Queued rather than called directly, so the caller's handler finishes before the
        // application shuts down.
        Dispatcher.BeginInvoke(() => Shutdown(0));
    }

    private static string? Arg(string[] args, string name)
    {
        // Returns the argument after the name: ["--font", "plex"] gives "plex", while ["--font"]
        // alone or a missing name gives null.
        var at = Array.IndexOf(args, name);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    /// <summary>Sets the application font to one of the candidate faces in <paramref name="candidatesDir"/>; "segoe" keeps the default.</summary>
    private void UseFont(string key, string? candidatesDir)
    {
        // "noto" uses "..", the parent of the candidates folder itself, unlike the other faces,
        // which sit in subfolders of it.
        var family = key switch
        {
            "segoe" => null,
            "almarai" => FromDir("Almarai", "Almarai"),
            "plex" => FromDir("IBMPlexSansArabic", "IBM Plex Sans Arabic"),
            "noto" => FromDir("..", "Noto Sans Arabic"),
            "tajawal" => FromDir("Tajawal", "Tajawal"),
            _ => throw new ArgumentException($"خط غير معروف: {key}"),
        };
        // For "segoe" the resource from App.xaml stays as it is.
        if (family is not null)
            Resources["AppFont"] = family;
        return;
        System.Windows.Media.FontFamily FromDir(string folder, string family)
        {
            // The folder is needed only for a face other than "segoe".
            var dir = candidatesDir ?? throw new InvalidOperationException("--font-dir مطلوب.");
            // The trailing separator makes the Uri a folder, and "./#Family" selects that family
            // from the font files inside it.
            var folderUri = new Uri(Path.Combine(dir, folder) + Path.DirectorySeparatorChar);
            return new System.Windows.Media.FontFamily(folderUri, "./#" + family);
        }
    }

    /// <summary>Lays the whole window out and scrolls every form on the page to its end.</summary>
    private static void ScrollFormsToEnd(System.Windows.FrameworkElement root, object page, int width = 1366, int height = 768)
    {
        // The window is off screen and never resized by a user, so the layout is forced to the
        // snapshot size first.
        root.Measure(new(width, height));
        root.Arrange(new(0, 0, width, height));
        root.UpdateLayout();
        // An empty call at ApplicationIdle lets queued bindings, loads and templates run before
        // the second layout.
        System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        root.UpdateLayout();
        // Only scroll viewers bound to the page itself and not inside a control template are
        // scrolled, so the page scrolls but the scrollers inside lists and text boxes do not.
        foreach (var viewer in Descendants<System.Windows.Controls.ScrollViewer>(root)
            .Where(v => v.TemplatedParent is null && ReferenceEquals(v.DataContext, page)))
            viewer.ScrollToEnd();
        // A final pass so the scrolled offsets are laid out before the snapshot is taken.
        root.UpdateLayout();
    }

    private static IEnumerable<T> Descendants<T>(DependencyObject parent) where T : DependencyObject
    {
        // A depth-first walk in visual order that also yields matches nested inside other matches.
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
                yield return match;
            foreach (var below in Descendants<T>(child))
                yield return below;
        }
    }

    /// <summary>Lays the window out to exactly width x height and writes what it drew as a PNG.</summary>
    private static void SaveSnapshot(System.Windows.FrameworkElement root, string file, int width = 1366, int height = 768)
    {
        root.Measure(new System.Windows.Size(width, height));
        root.Arrange(new System.Windows.Rect(0, 0, width, height));
        root.UpdateLayout();
        // As in ScrollFormsToEnd, pending UI work runs before the final layout so the picture
        // shows data rather than empty templates.
        System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        root.UpdateLayout();
        // At 96 DPI one unit is one pixel, so the PNG is exactly width x height, 1366 x 768 by
        // default.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(root);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        // File.Create replaces a file of the same name, so a new run overwrites the earlier
        // snapshots.
        using (var stream = File.Create(file))
            encoder.Save(stream);
    }
}
