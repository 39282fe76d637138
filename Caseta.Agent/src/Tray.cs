using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Caseta.Agent;

/// <summary>
/// Bandeja de Caseta. El icono se lanza en la sesión del usuario (con la propia
/// UserSession) y permite pedir ayuda a mano, pero además hay un SUPERVISOR dentro del
/// propio agente que se asegura de que siempre haya una bandeja viva en la sesión
/// activa. Desde el menú también se puede cancelar un apagado programado.
/// </summary>
public static class Tray
{
    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    public static int Run()
    {
        if (!OperatingSystem.IsWindows()) return 1;
        // A mutex in the Local namespace exists once per session, so each user session gets at
        // most one tray. A second launch in the same session finds primero false and exits with 0,
        // which is not treated as a failure. The mutex is held until Run returns.
        using var unico = new Mutex(true, @"Local\CasetaBandeja", out bool primero);
        if (!primero) return 0; // hay una ya: no se duplica el icono
        Application.EnableVisualStyles();
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayContext());
        return 0;
    }

    /// <summary>
    /// Un servicio que corre como SYSTEM en la sesión 0 no puede abrir ventanas en la
    /// sesión del usuario (ni levantar un icono, ni un formulario). Por eso la bandeja
    /// se lanza aparte con --bandeja. Al arrancar se cierran las bandejas que haya y
    /// después, cada 30 segundos, se comprueba que haya una viva en la sesión activa.
    /// </summary>
    public static void StartSupervisor()
    {
        if (!OperatingSystem.IsWindows()) return;
        // This runs only once, when the supervisor starts, so any trays left from an earlier agent
        // instance are replaced by trays launched from the current executable.
        CerrarBandejas();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try { AsegurarBandeja(); }
                catch (Exception e) { Log.Error("bandeja: " + e.Message); }
                // The delay comes after the check, so the first tray is tried at once. An
                // exception in one pass is logged, and the loop goes on to the next pass 30 s
                // later.
                await Task.Delay(TimeSpan.FromSeconds(30));
            }
        });
    }

    /// <summary>Bandejas que hay ahora (las que se lanzan llevan --bandeja).</summary>
    private static IEnumerable<Process> Bandejas() =>
        Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "Caseta"))
               .Where(p =>
               {
                   // Session 0 is left out because the service runs this same executable there. A
                   // process whose command line can't be read, or that ends while being inspected,
                   // counts as not being a tray.
                   try { return p.SessionId != 0 && (ScreenSession.GetCommandLine(p.Id) ?? "").Contains("--bandeja"); }
                   catch { return false; }
               });

    /// <summary>Cierra todas las bandejas que haya, sea cual sea su sesión.</summary>
    private static void CerrarBandejas()
    {
        foreach (var p in Bandejas())
        {
            try { p.Kill(); } catch { }
            finally { p.Dispose(); }
        }
    }

    private static void AsegurarBandeja()
    {
        uint sesion = WTSGetActiveConsoleSessionId();
        // 0xFFFFFFFF y la sesión 0 no son nadie que pueda ver un icono: sesión de servicios.
        if (sesion == 0xFFFF_FFFF || sesion == 0) return;
        // Se mira si ya hay una bandeja viva en esta sesión.
        bool hay = false;
        foreach (var viva in Bandejas())
        {
            // Trays in other sessions are not touched here. Only the active console session
            // decides whether a new tray is launched.
            if (viva.SessionId == sesion) hay = true;
            // Every Process returned is disposed, including those in other sessions, because each
            // pass gets new objects from GetProcessesByName.
            viva.Dispose();
        }
        if (hay) return;
        // The tray is launched visible and without waiting. When Launch fails, it has always set
        // err, so err can be read here.
        if (UserSession.Launch(Environment.ProcessPath!, "--bandeja", out string? err)) Log.Info($"Bandeja abierta en la sesión {sesion}.");
        // Sin nadie con sesión iniciada falla WTSQueryUserToken: es lo normal y no
        // se registra como error.
        else if (!err!.Contains("WTSQueryUserToken")) Log.Error("No se pudo abrir la bandeja: " + err);
    }

    /// <summary>El icono de la bandeja con su menú. La petición de ayuda se envía
    /// al agente por HelpPipe.</summary>
    private sealed class TrayContext : ApplicationContext
    {
        private readonly NotifyIcon _icon;

        public TrayContext()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Pedir ayuda al técnico…", null,
                (_, _) => PedirAyuda());
            menu.Items.Add("Cancelar el apagado programado", null, (_, _) =>
            {
                try
                {
                    using var p = Process.Start(new ProcessStartInfo(
                        Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/a")
                    { CreateNoWindow = true, UseShellExecute = false });
                    // If shutdown.exe is still running after 5 s, reading ExitCode throws. The
                    // empty catch absorbs that and no balloon is shown. Exit code 0 means a
                    // pending shutdown was aborted; any other code is reported as nothing pending.
                    p?.WaitForExit(5000);
                    _icon.ShowBalloonTip(5000, "Apagado cancelado",
                        p?.ExitCode == 0 ? "El equipo no se apagará esta vez." : "No había ningún apagado en marcha.",
                        ToolTipIcon.Info);
                }
                catch { }
            });
            menu.Items.Add("¿Qué es esto?", null, (_, _) => MessageBox.Show(
                "Caseta es el soporte remoto de la empresa.\n\n" +
                "Con «Pedir ayuda» le llega un aviso al técnico y puede conectarse a este " +
                "equipo para ayudarte. Cada vez que el técnico hace algo en el equipo, te " +
                "sale un aviso.", "Caseta — soporte remoto", MessageBoxButtons.OK, MessageBoxIcon.Information));

            _icon = new NotifyIcon
            {
                Icon = CargarIcono(),
                Text = "Caseta — pedir ayuda al técnico",
                ContextMenuStrip = menu,
                Visible = true,
            };
            _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) PedirAyuda(); };
        }

        /// <summary>El icono de la bandeja: el recurso incrustado caseta.ico; si falta
        /// o no se puede cargar, el de información del sistema.</summary>
        private static Icon CargarIcono()
        {
            try
            {
                using var s = typeof(Tray).Assembly.GetManifestResourceStream("caseta.ico");
                // The icon is loaded at the small icon size the system reports. A missing
                // resource, or one that fails to load, falls back to the system information icon.
                if (s != null) return new Icon(s, SystemInformation.SmallIconSize);
            }
            catch { }
            return SystemIcons.Information;
        }

        /// <summary>Hay una sola ventana de ayuda a la vez (el menú no es modal:
        /// sin esto, cada click abría otra y se enviaban varios avisos).</summary>
        private bool _abierto;

        private void PedirAyuda()
        {
            // ShowDialog runs a nested message loop, so clicks on the icon still arrive while the
            // dialog is open. This flag drops them. It is cleared in finally, even on Cancel or an
            // exception.
            if (_abierto) return;
            _abierto = true;
            try
            {
                using var dlg = new AyudaForm();
                if (dlg.ShowDialog() != DialogResult.OK) return;
                string texto = dlg.Texto;
                // El aviso se envía en segundo plano y el globo muestra lo que
                // respondió el agente.
                _ = Task.Run(async () =>
                {
                    // Any reply not listed here, including an empty or unexpected one, falls to
                    // the generic failure message.
                    var (titulo, cuerpo, icono) = await HelpPipe.Enviar(texto) switch
                    {
                        "ok" => ("Aviso enviado", "El técnico ya lo tiene. Te atenderá en cuanto pueda.", ToolTipIcon.Info),
                        "espera" => ("Ya está avisado", "Acabas de pedir ayuda hace un momento: el técnico ya lo sabe.", ToolTipIcon.Info),
                        "sin-conexion" => ("Sin conexión", "Ahora mismo no se puede avisar. Prueba en un rato o llama por teléfono.", ToolTipIcon.Warning),
                        _ => ("No se pudo avisar", "Algo ha fallado. Llama por teléfono, por favor.", ToolTipIcon.Warning),
                    };
                    _icon.ShowBalloonTip(8000, titulo, cuerpo, icono);
                });
            }
            finally { _abierto = false; }
        }

        protected override void Dispose(bool disposing)
        {
            // The icon is hidden before it is disposed so it leaves the notification area straight
            // away.
            if (disposing) { _icon.Visible = false; _icon.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>Formulario para pedir ayuda con un texto opcional que cuenta qué
    /// le pasa al cliente.</summary>
    private sealed class AyudaForm : Form
    {
        private readonly TextBox _texto;
        /// <summary>
        /// The text is trimmed and may be empty, since the field is optional. It is capped at 500
        /// characters by MaxLength.
        /// </summary>
        public string Texto => _texto.Text.Trim();

        public AyudaForm()
        {
            Text = "Pedir ayuda al técnico";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // The dialog has no owner window, so TopMost keeps it from opening behind other
            // windows.
            TopMost = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(420, 210);
            Font = new Font("Segoe UI", 10);

            var aviso = new Label
            {
                Text = "¿Qué te pasa? (opcional, una frase basta)",
                Location = new Point(14, 12), AutoSize = true,
            };
            _texto = new TextBox
            {
                Multiline = true, MaxLength = 500, ScrollBars = ScrollBars.Vertical,
                Location = new Point(14, 38), Size = new Size(392, 110),
            };
            var enviar = new Button { Text = "Avisar al técnico", DialogResult = DialogResult.OK,
                Location = new Point(236, 162), Size = new Size(170, 34) };
            var cancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel,
                Location = new Point(120, 162), Size = new Size(106, 34) };
            AcceptButton = enviar;
            CancelButton = cancelar;
            Controls.AddRange([aviso, _texto, enviar, cancelar]);
        }
    }
}
