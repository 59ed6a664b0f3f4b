/*
 * Runs the agent's window and tray icon in the user's session and talks to the local service
 * through a CanalCliente whose loop starts on a pool thread at Load. Service messages arrive
 * through Notificado (LOG, ESTADO, SALIR) and requests through AlPedir (CONECTAR). Every handler
 * that touches controls first moves itself onto the UI thread with BeginInvoke. Outgoing messages
 * are pipe-separated strings sent with Notificar: PERMISO, CERRAR, AUTOLOGON-CONFIG and INACTIVO.
 * One CancellationTokenSource is cancelled when the form closes, and that stops the channel loop,
 * the preload loop and the tray retries.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AccesoSSH;

/// <summary>
/// La ventana del agente: lo único visible/interactivo del modo agente, corriendo en la
/// sesión del usuario. Muestra el estado, el permiso de acceso sin espera, los botones y
/// el registro, y pide confirmación antes de las conexiones que lo requieren.
/// Nada de esto puede ir en el servicio: un servicio Windows no dibuja ventanas en la
/// sesión del usuario (la Sesión 0 está aislada).
/// </summary>
public sealed class AgenteForm : Form
{
    /// <summary>
    /// Built with LogAgente as its log sink, so every channel log line goes both to agente.log and
    /// to the window.
    /// </summary>
    private readonly CanalCliente _canal;
    /// <summary>
    /// True only while PonerEstado copies the permission from a service ESTADO, so CheckedChanged
    /// does not echo that change back as a PERMISO message.
    /// </summary>
    private bool _sincronizando;
    /// <summary>
    /// Set by CerrarConexion and Salir just before Close(); without it OnFormClosing turns a user
    /// close into a minimize.
    /// </summary>
    private bool _cerrandoDeVerdad;
    // Arranque automático (sin marcador) → se instala en la bandeja y no estorba.
    // Abierto a propósito (acceso directo / menú Inicio) → se muestra como cualquier app.
    private readonly bool _enBandeja;
    // Lo que tiene que pararse al cerrar el agente: el bucle del canal y la precarga de RustDesk.
    private readonly CancellationTokenSource _cts = new();

    private readonly Label _lblEquipo = new();
    private readonly Label _lblEstado = new();
    private readonly CheckBox _chkPermiso = new();
    private readonly Button _btnMinimizar = new();
    private readonly Button _btnCerrar = new();
    private readonly Button _btnAuto = new();
    private readonly TextBox _txtLog = new();
    private readonly NotifyIcon _tray = new();

    public AgenteForm()
    {
        Text = $"Asistencia Altanix {Motor.Version}";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(600, 480);
        MinimumSize = new Size(460, 380);
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.White;
        ControlBox = false; // sin botones de Windows; la salida es la bandeja

        // Con marcador de mostrar → arranca como app; sin él (el arranque automático) → en bandeja.
        _enBandeja = !ConsumirMarcaMostrar();
        // The marker is consumed before any control exists, so _enBandeja is fixed for the life of
        // the form; the Resize handler is attached later, so at start the actual hiding comes from
        // the Shown handler.
        if (_enBandeja) WindowState = FormWindowState.Minimized;
        // A failure to apply the icon is ignored; the window works without it.
        try { Icono.Aplicar(this); } catch { }

        _canal = new CanalCliente(LogAgente);

        // ---- Cabecera: marca + estado ------------------------------------
        _lblEquipo.AutoSize = true;
        _lblEquipo.Font = new Font("Segoe UI", 18f, FontStyle.Bold);
        _lblEquipo.Padding = new Padding(10, 4, 10, 4);
        _lblEquipo.BackColor = Color.FromArgb(255, 193, 7);   // amarillo de marca
        _lblEquipo.ForeColor = Color.FromArgb(45, 35, 0);
        // Hasta que llegue el nombre del equipo en un ESTADO, el sello es la marca.
        _lblEquipo.Text = "Asistencia Altanix";

        _lblEstado.AutoSize = false;
        _lblEstado.Dock = DockStyle.Fill;
        _lblEstado.Height = 40;
        _lblEstado.TextAlign = ContentAlignment.MiddleLeft;
        _lblEstado.Font = new Font("Segoe UI", 11.5f, FontStyle.Bold);
        _lblEstado.ForeColor = Color.FromArgb(120, 120, 120);
        _lblEstado.Margin = new Padding(0, 10, 0, 6);
        _lblEstado.Text = "Estado:  Preparando...";

        _chkPermiso.Text = "Permitir acceso remoto sin espera (para servidores).\nSi se desmarca, cada conexión pide confirmación.";
        _chkPermiso.AutoSize = true;
        _chkPermiso.Margin = new Padding(0, 0, 0, 8);
        // Only user clicks send PERMISO|si or PERMISO|no; changes made by PonerEstado are filtered
        // out by _sincronizando.
        _chkPermiso.CheckedChanged += (_, _) => { if (!_sincronizando) _canal.Notificar("PERMISO|" + (_chkPermiso.Checked ? "si" : "no")); };

        // ---- Botones --------------------------------------------------------
        var botones = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 4, 0, 6) };

        _btnMinimizar.Text = "Minimizar";
        _btnMinimizar.Size = new Size(150, 42);
        _btnMinimizar.FlatStyle = FlatStyle.Flat;
        _btnMinimizar.Margin = new Padding(0, 0, 10, 0);
        // Minimizing fires the Resize handler, which hides the window, leaving only the tray icon.
        _btnMinimizar.Click += (_, _) => WindowState = FormWindowState.Minimized;

        _btnCerrar.Text = "Cerrar conexión";
        _btnCerrar.Size = new Size(170, 42);
        _btnCerrar.FlatStyle = FlatStyle.Flat;
        _btnCerrar.Margin = new Padding(0, 0, 10, 0);
        _btnCerrar.Click += (_, _) => CerrarConexion();

        _btnAuto.Text = "Inicio automático…";
        _btnAuto.Size = new Size(170, 42);
        _btnAuto.FlatStyle = FlatStyle.Flat;
        _btnAuto.Margin = new Padding(0);
        _btnAuto.Click += (_, _) => ConfigurarAutologon();

        botones.Controls.Add(_btnMinimizar);
        botones.Controls.Add(_btnCerrar);
        botones.Controls.Add(_btnAuto);

        // ---- Registro (el mismo que sale en el LOG del servicio) ----------
        _txtLog.Dock = DockStyle.Fill;
        _txtLog.Multiline = true;
        _txtLog.ReadOnly = true;
        _txtLog.ScrollBars = ScrollBars.Vertical;
        _txtLog.BackColor = Color.FromArgb(248, 250, 252); // slate-50
        _txtLog.Font = new Font("Consolas", 8.5f);
        _txtLog.Margin = new Padding(0, 4, 0, 0);
        _txtLog.MinimumSize = new Size(0, 140);

        // El aire vertical sobrante se lo queda la última fila: la del registro.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 5, BackColor = Color.White };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // Controls are placed by (column, row), so row 4, the log, is the one given the 100%
        // style.
        panel.Controls.Add(_lblEquipo, 0, 0);
        panel.Controls.Add(_lblEstado, 0, 1);
        panel.Controls.Add(_chkPermiso, 0, 2);
        panel.Controls.Add(botones, 0, 3);
        panel.Controls.Add(_txtLog, 0, 4);
        Controls.Add(panel);

        // AtenderPeticionAsync returns the reply text for each request; it only handles CONECTAR
        // and rejects everything else.
        _canal.AlPedir = AtenderPeticionAsync;
        _canal.Notificado += OnNotificado;
        Pantalla.Vigilar();
        // Reportar la inactividad al servicio: se mide aquí, que sí ve la sesión del usuario.
        // Pulso periódico, además de al conectar y de la reacción inmediata de `Pantalla`.
        var pulsoInactividad = new System.Windows.Forms.Timer { Interval = 30000 };
        // A Windows Forms timer ticks on the UI thread, here every 30000 ms, that is every 30 s.
        pulsoInactividad.Tick += (_, _) => ReportarInactividad();
        pulsoInactividad.Start();
        // Conectado and Pantalla.Cambiada may fire on other threads; ReportarInactividad only
        // reads values and calls Notificar, touching no control.
        _canal.Conectado += ReportarInactividad;

        // Precargar RustDesk a los 8 s y luego cada 5 minutos, solo si la configuración lo pide.
        if (RustDesk.PrecargaActiva)
        {
            // Runs on a pool thread; a cancelled delay ends the loop through its catch, and a
            // failing preload is ignored so the next one still comes. Example: first preload at 8
            // s, then about 5 min later, plus whatever each preload takes.
            Task.Run(async () =>
            {
                try { await Task.Delay(TimeSpan.FromSeconds(8), _cts.Token); } catch { return; }
                while (!_cts.Token.IsCancellationRequested)
                {
                    try { RustDesk.Precargar(LogAgente); } catch { }
                    try { await Task.Delay(TimeSpan.FromMinutes(5), _cts.Token); } catch { return; }
                }
            });
        }
        Pantalla.Cambiada += ReportarInactividad;

        // ---- Icono de bandeja: la salida + el estado al pasar por encima ----
        _tray.Text = "Asistencia Altanix";
        // Icono.Actual can be null, so the generic application icon is the fallback.
        _tray.Icon = Icono.Actual ?? SystemIcons.Application;
        _tray.Visible = true;

        // Mantener el icono de bandeja visible, con reintentos si Windows lo pierde.
        Bandeja.MostrarSiempreConReintentos(LogArchivo, _cts.Token);

        _tray.DoubleClick += (_, _) => RestaurarDesdeBandeja();
        var menuBandeja = new ContextMenuStrip();
        menuBandeja.Items.Add("Abrir", null, (_, _) => RestaurarDesdeBandeja());
        // The window is restored first because the confirmation MessageBox is owned by this form.
        menuBandeja.Items.Add("Cerrar conexión", null, (_, _) => { RestaurarDesdeBandeja(); CerrarConexion(); });
        _tray.ContextMenuStrip = menuBandeja;

        // Minimizado = en bandeja (nunca se cierra la app, solo se oculta)
        Resize += (_, _) => { if (WindowState == FormWindowState.Minimized) Hide(); };

        // Canal con el servicio: el loop corre en un hilo aparte
        Load += (_, _) => Task.Run(() => _canal.EjecutarAsync(_cts.Token));

        // Si arrancó en bandeja, la ventana se oculta en cuanto se muestra
        Shown += (_, _) => { if (_enBandeja) Hide(); };

        // OnFormClosing turns a user close into a minimize unless _cerrandoDeVerdad is set.
        FormClosing += OnFormClosing;
        // Once really closed, the tray icon is hidden so it does not linger, and _cts is
        // cancelled; errors during either step are ignored.
        FormClosed += (_, _) =>
        {
            try { _tray.Visible = false; } catch { }
            try { _cts.Cancel(); } catch { }
            LogArchivo("agente cerrado");
        };

        // Written straight to the file, since the log box may not be on screen yet.
        LogArchivo("agente arrancado (cuenta=" + Environment.UserName + ")");
    }

    /// <summary>
    /// Consume el marcador que pide mostrar la ventana al arrancar. Sin marcador →
    /// arranque en bandeja (el automático). Si no se puede comprobar o borrar, se muestra.
    /// </summary>
    private static bool ConsumirMarcaMostrar()
    {
        // Returns false only when the file is confirmed absent. An existing file is deleted so the
        // marker works once, and the next automatic start finds none; any exception, including a
        // failed delete, returns true.
        try
        {
            if (!File.Exists(Carpeta.ArchivoMostrarAgente)) return false;
            File.Delete(Carpeta.ArchivoMostrarAgente);
            return true;
        }
        catch { return true; }
    }

    private void RestaurarDesdeBandeja()
    {
        // Show undoes the Hide done on minimize, then Normal undoes the minimized state, and
        // Activate brings the window forward.
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Cierra el agente a petición del usuario: aviso, mensaje CERRAR al servicio y
    /// cierre definitivo de la ventana.
    /// </summary>
    private void CerrarConexion()
    {
        var r = MessageBox.Show(this,
            "Al cerrar la conexión, Altanix dejará de poder acceder a este equipo —ni siquiera tras reiniciar— hasta que se vuelva a activar la asistencia (un administrador o Altanix).\n\n¿Cerrar la conexión?",
            "Asistencia Altanix", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Any answer other than Yes leaves everything as it was.
        if (r != DialogResult.Yes) return;

        // Set before Close() so OnFormClosing lets this close through.
        _cerrandoDeVerdad = true;
        // A failure to send CERRAR is swallowed; the window still closes.
        try { _canal.Notificar("CERRAR"); } catch { }
        LogAgente("El usuario ha cerrado la conexión.");
        try { Task.Delay(400).Wait(); } catch { } // margen para que el mensaje salga por la tubería
        Close();
    }

    private void OnFormClosing(object? s, FormClosingEventArgs e)
    {
        // Only user closes are intercepted; closes for other reasons, such as Windows shutting
        // down or an application exit call, go through.
        if (!_cerrandoDeVerdad && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            WindowState = FormWindowState.Minimized; // queda en bandeja, operativa
        }
    }

    private static void LogArchivo(string m)
    {
        // Appends one line to agente.log under Carpeta.Ruta with a yyyy-MM-dd HH:mm:ss local
        // timestamp; any I/O error is dropped, so logging never throws to its caller.
        try { File.AppendAllText(Path.Combine(Carpeta.Ruta, "agente.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {m}{Environment.NewLine}"); } catch { }
    }

    // Hilo del canal → tanto archivo como ventana.
    private void LogAgente(string m)
    {
        // The file line is written first, so it is kept even when the form is disposed and Anotar
        // drops the line.
        LogArchivo(m);
        Anotar(m);
    }

    private void Anotar(string linea)
    {
        // After disposal the line is lost. From another thread the call is queued on the UI thread
        // and returns at once, and a BeginInvoke failure is ignored.
        if (IsDisposed) return;
        if (InvokeRequired) { try { BeginInvoke(() => Anotar(linea)); } catch { } return; }
        _txtLog.AppendText($"{DateTime.Now:HH:mm:ss}  {linea}{Environment.NewLine}");
    }

    // Lo que el servicio manda a la interfaz por el canal directo
    private void OnNotificado(string carga)
    {
        // Split at the first pipe only: "ESTADO|Acceso disponible|si|PC1" gives tipo "ESTADO" and
        // resto "Acceso disponible|si|PC1". A payload without a pipe is all tipo with an empty
        // resto. Unknown types are ignored.
        int i = carga.IndexOf('|');
        string tipo = i < 0 ? carga : carga[..i];
        string resto = i < 0 ? "" : carga[(i + 1)..];
        if (tipo == "LOG") LogAgente(resto);
        else if (tipo == "ESTADO") PonerEstado(resto.Split('|'));
        else if (tipo == "SALIR") Salir(resto);
    }

    // El servicio pide que este proceso de la sesión del usuario se vaya.
    private void Salir(string motivo)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { try { BeginInvoke(() => Salir(motivo)); } catch { } return; }
        // An empty motivo is replaced by a default line.
        LogAgente(motivo.Length > 0 ? motivo : "El servicio ha pedido cerrar el agente.");
        // Set before Close() so OnFormClosing does not cancel this close.
        _cerrandoDeVerdad = true;
        Close();
    }

    // Hilo del canal → la ventana.
    private void PonerEstado(string[] campos)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { try { BeginInvoke(() => PonerEstado(campos)); } catch { } return; }

        // Fields are positional: state text, si/no permission, machine name. A shorter array
        // updates only the fields present, as with the one-field array from ConectarAsync.
        if (campos.Length >= 1)
        {
            _lblEstado.Text = "Estado:  " + campos[0];
            _lblEstado.ForeColor = ColorEstado(campos[0]);
        }
        if (campos.Length >= 2)
        {
            bool si = campos[1] == "si";
            // Setting Checked only when it differs avoids a needless CheckedChanged; the flag
            // around it keeps the event from sending PERMISO.
            if (_chkPermiso.Checked != si) { _sincronizando = true; _chkPermiso.Checked = si; _sincronizando = false; }
        }
        // A blank name keeps the previous header text.
        if (campos.Length >= 3 && !string.IsNullOrWhiteSpace(campos[2])) _lblEquipo.Text = campos[2];

        // El tooltip de la bandeja muestra el nombre del equipo y si hay conexión.
        bool conectado = campos.Length >= 1 && campos[0] == "Altanix está conectado ahora";
        // No suffix while the header still shows its initial text, i.e. until a name has arrived.
        string sufijoEquipo = _lblEquipo.Text == "Asistencia Altanix" ? "" : " · " + _lblEquipo.Text;
        // Example: header "PC1" and the connected state give the default title, then " · PC1",
        // then " — CONECTADO".
        string texto = conectado ? "Asistencia Altanix" + sufijoEquipo + " — CONECTADO" : "Asistencia Altanix" + sufijoEquipo;
        // NotifyIcon.Text: máximo 63 caracteres.
        _tray.Text = texto.Length > 63 ? texto[..63] : texto;
    }

    // El color de cada estado.
    private static Color ColorEstado(string texto) => texto switch
    {
        "Acceso disponible" => Color.FromArgb(22, 163, 74),             // verde éxito
        "Altanix está conectado ahora" => Color.FromArgb(220, 38, 38), // rojo: en uso
        _ when texto.StartsWith("Sin acceso SSH") => Color.FromArgb(217, 119, 6), // ámbar
        _ => Color.FromArgb(120, 120, 120),
    };

    private async Task<string> AtenderPeticionAsync(string carga)
    {
        // Expected form: CONECTAR|clase|si-or-no|host. Missing fields give "rustdesk", no
        // permission and an empty host; "CONECTAR|vnc" gives clase vnc, permiso false, host "".
        // Anything not starting with CONECTAR gets RECHAZAR|desconocido.
        string[] partes = carga.Split('|');
        if (partes.Length >= 1 && partes[0] == "CONECTAR")
        {
            string clase = partes.Length > 1 ? partes[1] : "rustdesk";
            bool permiso = partes.Length > 2 && partes[2] == "si";
            string host = partes.Length > 3 ? partes[3] : "";
            return await ConectarAsync(clase, permiso, host);
        }
        return "RECHAZAR|desconocido";
    }

    /// <summary>
    /// Prepara la conexión pedida. Sin permiso de acceso sin espera, pide antes la
    /// confirmación del usuario, salvo con AnyDesk, que tiene su propia ventana de aceptar.
    /// </summary>
    private async Task<string> ConectarAsync(string clase, bool permiso, string host)
    {
        // Without permission, every class except "anydesk" waits for the countdown dialog. A
        // refusal or any failure in showing it ends here with RECHAZAR|cancelado.
        if (!permiso && clase != "anydesk")
        {
            if (!await PedirConsentimientoAsync())
            {
                LogAgente("El usuario canceló la conexión.");
                return "RECHAZAR|cancelado";
            }
        }
        // One-field state: only the label changes; the permission and the name stay as they are.
        PonerEstado(new[] { "Altanix se está conectando…" });
        if (clase == "anydesk")
        {
            LogAgente("Altanix pide conectar por AnyDesk: acepta en la ventana de AnyDesk cuando aparezca.");
            string idAnyDesk = "";
            // The preparation runs on a pool thread and writes the id into the captured local. An
            // empty id after it gives RECHAZAR|anydesk, otherwise ACEPTAR followed by the id.
            await Task.Run(() => AnyDesk.Preparar(LogAgente, out idAnyDesk));
            return string.IsNullOrEmpty(idAnyDesk) ? "RECHAZAR|anydesk" : "ACEPTAR|" + idAnyDesk;
        }
        if (clase == "vnc")
        {
            bool ok = await Task.Run(() => Vnc.Preparar(LogAgente));
            // This reply carries no id, only VNC-OK or RECHAZAR|vnc.
            return ok ? "VNC-OK" : "RECHAZAR|vnc";
        }
        // Any class other than "anydesk" and "vnc" ends up here. The initial values are
        // overwritten, because the callee must assign out arguments, so the rejection reason is
        // whatever RustDesk.Preparar leaves in rdMotivo.
        string rdId = ""; string rdMotivo = "rustdesk";
        await Task.Run(() => RustDesk.Preparar(host, LogAgente, out rdId, out rdMotivo));
        return string.IsNullOrEmpty(rdId) ? "RECHAZAR|" + rdMotivo : "ACEPTAR|" + rdId;
    }

    // ==================================================================
    // Inicio automático del equipo para soporte
    // ==================================================================

    private void ConfigurarAutologon()
    {
        // Modal dialog with fixed bounds. It shares this form's font, and disposal comes from the
        // using when the method returns.
        using var f = new Form { Text = "Inicio automático para soporte", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(450, 250), MinimizeBox = false, MaximizeBox = false, BackColor = Color.White, Font = Font };
        var aviso = new Label { Bounds = new Rectangle(16, 12, 420, 74), AutoSize = false, Text = "Para que Altanix pueda darte soporte con pantalla cuando el equipo está en la pantalla de inicio de sesión (sin nadie dentro), guarda aquí el usuario y la contraseña de Windows. Se guardan cifrados en este equipo y solo se usan para iniciar sesión a petición de Altanix." };
        var lblUsuario = new Label { Text = "Usuario:", Bounds = new Rectangle(16, 94, 90, 26), TextAlign = ContentAlignment.MiddleLeft };
        var txtUsuario = new TextBox { Bounds = new Rectangle(112, 92, 320, 26), Text = Environment.UserName };
        var lblClave = new Label { Text = "Contraseña:", Bounds = new Rectangle(16, 128, 90, 26), TextAlign = ContentAlignment.MiddleLeft };
        var txtClave = new TextBox { Bounds = new Rectangle(112, 126, 320, 26), UseSystemPasswordChar = true };
        var btnGuardar = new Button { Text = "Guardar", Bounds = new Rectangle(232, 188, 95, 42), DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat };
        var btnCancelar = new Button { Text = "Cancelar", Bounds = new Rectangle(337, 188, 95, 42), DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
        f.Controls.AddRange(new Control[] { aviso, lblUsuario, txtUsuario, lblClave, txtClave, btnGuardar, btnCancelar });
        f.AcceptButton = btnGuardar; f.CancelButton = btnCancelar;

        // Saved only on OK with a non-empty password and a user name that is not blank after
        // trimming; otherwise nothing is sent and no message is shown.
        if (f.ShowDialog(this) == DialogResult.OK && txtClave.Text.Length > 0 && txtUsuario.Text.Trim().Length > 0)
        {
            // Message layout: AUTOLOGON-CONFIG, the trimmed user, an empty field, then the
            // untrimmed password, all joined by pipes.
            _canal.Notificar("AUTOLOGON-CONFIG|" + txtUsuario.Text.Trim() + "||" + txtClave.Text);
            LogAgente("Inicio automático para soporte configurado.");
            MessageBox.Show(this, "Inicio automático guardado. Altanix podrá iniciar sesión en este equipo cuando lo necesite para darte soporte.", "Asistencia Altanix", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Pide al usuario que confirme la conexión con la ventana de cuenta atrás, en el
    /// hilo de la interfaz. Cualquier fallo cuenta como "no".
    /// </summary>
    private Task<bool> PedirConsentimientoAsync()
    {
        // Lets a caller on the channel thread await a dialog that has to run on the UI thread.
        // TrySetResult means a second setting, from a catch, cannot throw.
        var tcs = new TaskCompletionSource<bool>();
        try
        {
            // If BeginInvoke throws, the catch below answers false right away.
            if (InvokeRequired) BeginInvoke(() => PedirConsentimientoCore(tcs));
            else PedirConsentimientoCore(tcs);
        }
        catch { tcs.TrySetResult(false); }
        return tcs.Task;
    }

    private void PedirConsentimientoCore(TaskCompletionSource<bool> tcs)
    {
        try
        {
            // The dialog is owned by this form, so a minimized (and hidden) window is shown and
            // restored first.
            if (WindowState == FormWindowState.Minimized) { Show(); WindowState = FormWindowState.Normal; }
            using var f = new FormCuentaAtras(null);
            // Only DialogResult.OK counts as consent; any other result is a refusal.
            tcs.TrySetResult(f.ShowDialog(this) == DialogResult.OK);
        }
        catch { tcs.TrySetResult(false); }
    }

    /// <summary>Latido de inactividad hacia el servicio: segundos sin uso local, el estado
    /// de <c>Pantalla</c> y cuánto lleva en él.</summary>
    private void ReportarInactividad()
    {
        // A negative value is not reported. Example: 120 sends "INACTIVO|120|" followed by
        // Pantalla.Estado, a pipe and Pantalla.SegundosEnEstado.
        int idle = Motor.InactividadLocal();
        if (idle >= 0)
            try { _canal.Notificar($"INACTIVO|{idle}|{Pantalla.Estado}|{Pantalla.SegundosEnEstado}"); } catch { }
    }
}
