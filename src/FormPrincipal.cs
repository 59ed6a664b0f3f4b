/*
 * Builds the main window and tray icon, runs the Motor loop on a background task, and mirrors
 * Motor's state on screen. Motor raises its events (Mensaje, Cambiado, ConexionPedida,
 * CierrePedido, ReinicioPedido) and each handler re-posts itself to the UI thread with BeginInvoke
 * before it touches any control. RefrescarUI is the one place that redraws the status, copies
 * Motor's option values back into the checkboxes and starts an automatic update when one is
 * pending. Every close goes through OnFormClosing, which turns a user close into a minimize unless
 * _cerrandoDeVerdad or _cerrandoPorActualizacion was set first, then cancels _cts and waits a
 * bounded time for the motor task.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AccesoSSH;

/// <summary>
/// Ventana principal: muestra el estado del acceso remoto y deja cerrarlo.
/// Al cerrarla con la X se minimiza a la bandeja del reloj, porque el acceso
/// debe seguir disponible aunque nadie esté mirando.
/// </summary>
public sealed class FormPrincipal : Form {
  /// <summary>
  /// The form owns the only Motor instance; its loop is started in OnLoad and stopped through _cts
  /// in OnFormClosing.
  /// </summary>
  private readonly Motor _motor = new();
  private readonly CancellationTokenSource _cts = new();
  /// <summary>
  /// Assigned in OnLoad; it stays null if the form closes before loading, hence the
  /// null-conditional wait when closing.
  /// </summary>
  private Task? _motorTask;
  /// <summary>
  /// Set just before Close() by CerrarAcceso and OnCierrePedido, so OnFormClosing lets that close
  /// through instead of minimizing.
  /// </summary>
  private bool _cerrandoDeVerdad;
  /// <summary>
  /// Raised while RefrescarUI writes Motor's values into the checkboxes, so their CheckedChanged
  /// handlers do not send those same values back to Motor.
  /// </summary>
  private bool _sincronizando;

  // ----- interfaz ---------------------------------------------------

  private readonly Label _lblEquipo = new();
  private readonly Label _lblEstado = new();
  private readonly Label _lblDetalle = new();
  private readonly LinkLabel _lnkVersion = new();
  private readonly Button _btnCerrar = new();
  private readonly Button _btnMinimizar = new();
  private readonly Button _btnConfig = new();
  private readonly ContextMenuStrip _menuConfig = new();
  private readonly CheckBox _chkInicio = new();
  private readonly CheckBox _chkBandeja = new();
  private readonly CheckBox _chkPermiso = new();
  private readonly TextBox _txtLog = new();
  private readonly NotifyIcon _tray = new();
  /// <summary>
  /// _alInicio never changes after construction and drives the Shown handler; _inicioSilencioso
  /// starts equal to it and only suppresses the tray balloon until the first show.
  /// </summary>
  private readonly bool _alInicio;
  private bool _inicioSilencioso;
  /// <summary>
  /// Keeps RefrescarUI from starting a second ActualizarAsync while one is still waiting,
  /// downloading or applying.
  /// </summary>
  private bool _actualizacionEnCurso;
  /// <summary>
  /// Set before a close caused by an update or a restart; OnFormClosing then neither cancels the
  /// close nor runs the clean-exit autostart step.
  /// </summary>
  private bool _cerrandoPorActualizacion;
  /// <summary>
  /// Time of the last failed update; MinValue means no failure yet, which RefrescarUI treats as
  /// free to retry.
  /// </summary>
  private DateTime _ultimoFallo = DateTime.MinValue;

  public FormPrincipal(bool alInicio = false) {
    _alInicio = alInicio;
    _inicioSilencioso = alInicio;

    Pantalla.Vigilar();

    // Al arrancar con Windows: minimizada, no en medio de la pantalla.
    if (alInicio) WindowState = FormWindowState.Minimized;

    Text = "Asistencia Altanix " + Motor.Version;
    // With no title-bar buttons, the window is hidden or ended through its own buttons and the
    // tray menu; any other user close is caught in OnFormClosing.
    ControlBox = false;
    AutoScaleMode = AutoScaleMode.Font;
    // Cabe también en pantallas 1366x768 sin que se corte el log.
    MinimumSize = new Size(440, 430);
    Size = new Size(640, 600);
    StartPosition = FormStartPosition.CenterScreen;
    Font = new Font("Segoe UI", 9.5f);
    BackColor = Color.White;
    Icono.Aplicar(this);

    var raiz = new TableLayoutPanel {
      Dock = DockStyle.Fill,
      Padding = new Padding(16),
      ColumnCount = 1,
      RowCount = 7,
      BackColor = Color.White,
    };
    raiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // identificador
    raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // estado
    raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // detalle
    raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // aviso de versión nueva
    raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // botones
    raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // opciones
    raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // registro

    // Lo primero que mira soporte: el identificador, en grande.
    _lblEquipo.AutoSize = true;
    _lblEquipo.Font = new Font("Segoe UI", 20, FontStyle.Bold);
    _lblEquipo.Padding = new Padding(12, 4, 12, 4);
    _lblEquipo.BackColor = Color.FromArgb(255, 193, 7);
    _lblEquipo.ForeColor = Color.FromArgb(45, 35, 0);
    // Placeholder only: RefrescarUI replaces it with IdRegistro once Motor has one.
    _lblEquipo.Text = _motor.Maquina;

    _lblEstado.AutoSize = false;
    _lblEstado.Dock = DockStyle.Fill;
    _lblEstado.Height = 44;
    _lblEstado.AutoEllipsis = true;
    _lblEstado.TextAlign = ContentAlignment.MiddleLeft;
    _lblEstado.Font = new Font("Segoe UI", 11.5f, FontStyle.Bold);
    _lblEstado.Padding = new Padding(18, 0, 0, 0);
    _lblEstado.Margin = new Padding(0, 8, 0, 8);
    // Draws a 6-pixel colour bar on the label's left edge with the Color that RefrescarUI stores
    // in Tag; the 18-pixel left padding keeps the text clear of the bar. Nothing is drawn until
    // Tag holds a Color.
    _lblEstado.Paint += (_, e) => {
      if (_lblEstado.Tag is Color c) {
        using var pincel = new SolidBrush(c);
        e.Graphics.FillRectangle(pincel, 0, 0, 6, _lblEstado.Height);
      }
    };

    _lblDetalle.AutoSize = true;
    _lblDetalle.ForeColor = Color.FromArgb(70, 70, 70);

    // Aviso de versión nueva: se baja y se instala sola cuando ya no queda
    // nadie conectado; el enlace abre la descarga a mano.
    _lnkVersion.AutoSize = true;
    _lnkVersion.Visible = false;
    // Opens the download address through the shell; a missing address does nothing and any failure
    // to start is swallowed, so a click never throws.
    _lnkVersion.LinkClicked += (_, _) => {
      try {
        if (_motor.UrlVersionNueva != null)
          Process.Start(new ProcessStartInfo(_motor.UrlVersionNueva) { UseShellExecute = true });
      } catch { }
    };

    var botones = new FlowLayoutPanel {
      AutoSize = true,
      FlowDirection = FlowDirection.LeftToRight,
      Margin = new Padding(0, 8, 0, 8),
    };
    _btnMinimizar.Text = "Minimizar";
    _btnMinimizar.Size = new Size(150, 46);
    _btnMinimizar.FlatStyle = FlatStyle.Flat;
    _btnMinimizar.Margin = new Padding(0, 0, 10, 0);
    _btnMinimizar.Click += (_, _) => WindowState = FormWindowState.Minimized;
    botones.Controls.Add(_btnMinimizar);

    _btnCerrar.Text = "Cerrar conexión";
    _btnCerrar.Size = new Size(150, 46);
    _btnCerrar.FlatStyle = FlatStyle.Flat;
    _btnCerrar.Margin = new Padding(0);
    _btnCerrar.Click += (_, _) => CerrarAcceso();
    botones.Controls.Add(_btnCerrar);

    // ----- opciones que puede usar el cliente -------------------------

    var opciones = new FlowLayoutPanel {
      AutoSize = true,
      FlowDirection = FlowDirection.TopDown,
      Margin = new Padding(0, 4, 0, 4),
    };

    _chkInicio.Text = "Iniciar siempre con Windows";
    _chkInicio.AutoSize = true;
    // Starts from Autoarranque.Permanente; after that, RefrescarUI keeps it in line with
    // Motor.InicioConWindows.
    _chkInicio.Checked = Autoarranque.Permanente;
    _chkInicio.CheckedChanged += (_, _) => {
      if (_sincronizando) return;
      _motor.PonerInicio(_chkInicio.Checked);
    };

    // Marcado de inicio: al minimizar, el programa queda junto al reloj y
    // sigue trabajando.
    _chkBandeja.Text = "Minimizar junto al reloj (no en la barra de tareas)";
    _chkBandeja.AutoSize = true;
    // Read by OnResize and the Shown handler; this form never saves it, so it starts checked on
    // every run.
    _chkBandeja.Checked = true;

    _chkPermiso.Text = "Permitir acceso remoto sin espera (para servidores).\n" +
                       "Si se desmarca, cada conexión pide confirmación.";
    _chkPermiso.AutoSize = true;
    _chkPermiso.CheckedChanged += (_, _) => {
      if (_sincronizando) return;
      _motor.PonerPermiso(_chkPermiso.Checked);
    };

    opciones.Controls.Add(_chkInicio);
    opciones.Controls.Add(_chkBandeja);
    opciones.Controls.Add(_chkPermiso);

    _txtLog.Multiline = true;
    _txtLog.ReadOnly = true;
    _txtLog.ScrollBars = ScrollBars.Vertical;
    _txtLog.Dock = DockStyle.Fill;
    _txtLog.BackColor = Color.FromArgb(248, 250, 252);
    _txtLog.Font = new Font("Consolas", 8.5f);
    _txtLog.Margin = new Padding(0, 8, 0, 0);
    _txtLog.MinimumSize = new Size(0, 180);

    raiz.Controls.Add(_lblEquipo, 0, 0);
    raiz.Controls.Add(_lblEstado, 0, 1);
    raiz.Controls.Add(_lblDetalle, 0, 2);
    raiz.Controls.Add(_lnkVersion, 0, 3);
    raiz.Controls.Add(botones, 0, 4);
    raiz.Controls.Add(opciones, 0, 5);
    raiz.Controls.Add(_txtLog, 0, 6);

    Controls.Add(raiz);

    // Acceso al mantenimiento: discreto en la esquina, no en los botones de
    // arriba para que nadie lo pulse sin querer.
    _menuConfig.Items.Add("Buscar actualización", null, async (_, _) => await BuscarActualizacion());
    _menuConfig.Items.Add(new ToolStripSeparator());
    _menuConfig.Items.Add("Renovar clave de acceso", null, async (_, _) => await RenovarClave());

    _btnConfig.Text = "⚙";
    _btnConfig.Font = new Font("Segoe UI Symbol", 13f);
    _btnConfig.Size = new Size(34, 34);
    _btnConfig.FlatStyle = FlatStyle.Flat;
    _btnConfig.FlatAppearance.BorderSize = 0;
    _btnConfig.BackColor = Color.White;
    _btnConfig.ForeColor = Color.FromArgb(90, 90, 90);
    _btnConfig.TabStop = false;
    _btnConfig.Cursor = Cursors.Hand;
    _btnConfig.Anchor = AnchorStyles.Top | AnchorStyles.Right;
    // Placed by hand at the top-right corner from the initial client width. The Top|Right anchor
    // keeps it there on resize, and BringToFront puts it above raiz, which fills the form.
    _btnConfig.Location = new Point(ClientSize.Width - _btnConfig.Width - 8, 8);
    _btnConfig.Click += (_, _) =>
      _menuConfig.Show(_btnConfig, new Point(_btnConfig.Width, _btnConfig.Height), ToolStripDropDownDirection.Left);
    Controls.Add(_btnConfig);
    _btnConfig.BringToFront();

    // ----- bandeja del reloj -----------------------------------------

    _tray.Text = "Asistencia Altanix";
    _tray.Icon = Icono.Actual ?? SystemIcons.Application;
    _tray.Visible = true;
    _tray.DoubleClick += (_, _) => RestaurarDesdeBandeja();

    var menu = new ContextMenuStrip();
    menu.Items.Add("Abrir", null, (_, _) => RestaurarDesdeBandeja());
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add("Cerrar conexión", null, (_, _) => CerrarAcceso());
    _tray.ContextMenuStrip = menu;

    // Motor can raise these from its background task, so every handler below checks InvokeRequired
    // first.
    _motor.Mensaje += OnMensaje;
    _motor.Cambiado += OnCambiado;
    _motor.ConexionPedida += OnConexionPedida;
    _motor.CierrePedido += OnCierrePedido;
    _motor.ReinicioPedido += OnReinicioPedido;

    // The motor starts in Load rather than in the constructor, so the window handle already exists
    // when its first events call BeginInvoke.
    Load += OnLoad;
    Shown += (_, _) => {
      // Arrancado con Windows: directamente a la bandeja, sin aviso.
      if (_alInicio && _chkBandeja.Checked) Hide();
      // Cleared after the first show, so every later minimize to the tray does show the balloon.
      _inicioSilencioso = false;
    };
    Resize += OnResize;
    FormClosing += OnFormClosing;

    // Fills the labels once before Motor has reported anything.
    RefrescarUI();
  }

  private void OnLoad(object? s, EventArgs e) {
    // The loop runs on the thread pool so the UI thread never blocks on it; the task is kept for
    // the bounded wait in OnFormClosing.
    _motorTask = Task.Run(() => _motor.EjecutarAsync(_cts.Token));
  }

  private void OnResize(object? s, EventArgs e) {
    // Hides only when the tray option is on; otherwise the window stays minimized on the taskbar.
    if (WindowState == FormWindowState.Minimized && _chkBandeja.Checked) {
      Hide();
      if (!_inicioSilencioso) {
        _tray.ShowBalloonTip(2000, "Asistencia Altanix",
          "Sigue abierto aquí. El acceso continúa disponible.", ToolTipIcon.Info);
      }
    }
  }

  private void RestaurarDesdeBandeja() {
    // Show makes a hidden window visible again, WindowState then un-minimizes it, and Activate
    // brings it to the front.
    Show();
    WindowState = FormWindowState.Normal;
    Activate();
  }

  /// <summary>
  /// Altanix quiere conectarse: se muestra la ventana y se pide confirmación
  /// con una cuenta atrás; la respuesta se pasa al motor.
  /// </summary>
  private void OnConexionPedida() {
    // The IsDisposed check and the swallowed BeginInvoke failure cover events that arrive while or
    // after the form closes; the other handlers repeat the same pattern.
    if (IsDisposed) return;
    if (InvokeRequired) {
      try {
        BeginInvoke(OnConexionPedida);
      }
      catch { }
      return;
    }

    if (WindowState == FormWindowState.Minimized || !Visible)
      RestaurarDesdeBandeja();

    using var f = new FormCuentaAtras(null);
    // The dialog is modal, so this UI-thread call waits until it closes; only OK counts as
    // permission, and any other result refuses.
    var permitido = f.ShowDialog(this) == DialogResult.OK;
    _motor.ResponderConexionAsync(permitido);
  }

  private void OnCierrePedido() {
    if (IsDisposed) return;
    if (InvokeRequired) {
      try { BeginInvoke(OnCierrePedido); } catch { }
      return;
    }
    try {
      _tray.ShowBalloonTip(3000, "Asistencia Altanix",
        "Altanix ha cerrado la asistencia.", ToolTipIcon.Info);
    }
    catch { }
    // Marked as a real close so OnFormClosing does not turn it into a minimize; the balloon is
    // attempted first and a failure there is ignored.
    _cerrandoDeVerdad = true;
    Close();
  }

  private void OnReinicioPedido() {
    if (IsDisposed) return;
    if (InvokeRequired) {
      try {
        BeginInvoke(OnReinicioPedido);
      }
      catch {
      }

      return;
    }

    // The relaunch is requested before the close. _cerrandoPorActualizacion then makes
    // OnFormClosing let the close through without the clean-exit autostart step.
    Actualizador.RelanzarEste();
    _cerrandoPorActualizacion = true;
    Close();
  }

  private void OnMensaje(string linea) => Anotar(linea);

  private void Anotar(string linea) {
    if (IsDisposed) return;
    if (InvokeRequired) {
      try {
        BeginInvoke(() => Anotar(linea));
      }
      catch { }

      return;
    }

    // Each line gets a local HH:mm:ss prefix. The box is never trimmed, so it keeps growing for as
    // long as the window lives.
    _txtLog.AppendText($"{DateTime.Now:HH:mm:ss}  {linea}{Environment.NewLine}");
  }

  private void OnCambiado() {
    if (IsDisposed) return;
    if (InvokeRequired) {
      try {
        BeginInvoke(RefrescarUI);
      }
      catch { }

      return;
    }

    RefrescarUI();
  }

  /// <summary>
  /// Blends each channel linearly: t=0 gives a and t=1 gives b. For green (22,163,74) toward white
  /// at 0.88, red is 22 + (255-22)*0.88 = 227.04, which truncates to 227. The three-argument
  /// FromArgb leaves alpha at 255.
  /// </summary>
  private static Color Mezclar(Color a, Color b, double t) => Color.FromArgb(
    (int)(a.R + (b.R - a.R) * t),
    (int)(a.G + (b.G - a.G) * t),
    (int)(a.B + (b.B - a.B) * t));

  private void RefrescarUI() {
    // Mientras no haya identificador de registro se muestra el nombre del equipo.
    _lblEquipo.Text = string.IsNullOrEmpty(_motor.IdRegistro)
      ? _motor.Maquina
      : _motor.IdRegistro;
    _lblDetalle.Text = $"Equipo: {_motor.Maquina} · " +
                       $"Usuario: {_motor.Usuario}" +
                       (_motor.Admin ? " (administrador)" : "");

    // Each guarded case comes before the plain case for the same state, so SinAcceso with
    // SshdCaido, or Disponible with OperadorConectado, gets the more specific text. Any other
    // state falls through to Preparando.
    var (texto, color) = _motor.Estado switch {
      EstadoAcceso.Baja => ("Este equipo se ha dado de baja", Color.FromArgb(120, 120, 120)),
      // Caído no es lo mismo que sin acceso: lo primero se repara solo.
      EstadoAcceso.SinAcceso when _motor.SshdCaido =>
        ("Sin acceso SSH (reparándose solo)", Color.FromArgb(217, 119, 6)),
      EstadoAcceso.SinAcceso => ("Sin acceso", Color.FromArgb(120, 120, 120)),
      EstadoAcceso.Disponible when _motor.OperadorConectado =>
        ("Altanix está conectado ahora", Color.FromArgb(220, 38, 38)),
      EstadoAcceso.Disponible =>
        ("Acceso disponible", Color.FromArgb(22, 163, 74)),
      _ => ("Preparando...", Color.FromArgb(120, 120, 120)),
    };
    _lblEstado.Text = "Estado:  " + texto;
    _lblEstado.Tag = color;

    // El fondo suave y el texto son variantes del mismo color.
    _lblEstado.BackColor = Mezclar(color, Color.White, 0.88);
    _lblEstado.ForeColor = Mezclar(color, Color.Black, 0.35);
    // Repaints the label so the Paint handler draws the bar in the new Tag colour.
    _lblEstado.Invalidate();

    // Las casillas reflejan el valor real que tiene el motor; sin avisarle,
    // porque no es el usuario quien las cambia.
    if (_chkInicio.Checked != _motor.InicioConWindows) {
      // Setting Checked raises CheckedChanged synchronously, so the flag only has to cover that
      // single assignment and is cleared right after it.
      _sincronizando = true;
      _chkInicio.Checked = _motor.InicioConWindows;
      _sincronizando = false;
    }

    if (_chkPermiso.Checked != _motor.PermisoAccesoRemoto) {
      _sincronizando = true;
      _chkPermiso.Checked = _motor.PermisoAccesoRemoto;
      _sincronizando = false;
    }

    if (_motor.HayVersionNueva) {
      // Nothing here hides the link again, so it stays visible once shown.
      _lnkVersion.Visible = true;

      // Tras un intento fallido se espera media hora, salvo que se haya
      // pedido la actualización después del fallo.
      var reintentar = _ultimoFallo == DateTime.MinValue ||
                       (DateTime.Now - _ultimoFallo) > TimeSpan.FromMinutes(30) ||
                       _motor.ActualizacionPedidaEn > _ultimoFallo;
      // Three texts: a retry notice after a recent failure, progress while an update runs, or a
      // plain notice of the new version.
      _lnkVersion.Text = !_actualizacionEnCurso && !reintentar
        ? $"No se pudo descargar la versión {_motor.VersionNueva}: se reintentará. Descargar a mano."
        : _actualizacionEnCurso
          ? $"Actualizando a la versión {_motor.VersionNueva}..."
          : $"Hay una versión nueva ({_motor.VersionNueva}). Descargar.";

      // A run starts only when both the hash and the address are present, because ActualizarAsync
      // uses both with the null-forgiving operator. Since RefrescarUI runs on every Cambiado, this
      // is where updates are started and retried.
      if (!_actualizacionEnCurso && reintentar &&
          !string.IsNullOrEmpty(_motor.ShaVersionNueva) &&
          !string.IsNullOrEmpty(_motor.UrlVersionNueva))
        _ = ActualizarAsync();
    }

    var etiqueta = string.IsNullOrEmpty(_motor.IdRegistro)
      ? ""
      : " · " + _motor.IdRegistro;
    var aviso = _motor.OperadorConectado
      ? "Asistencia Altanix — CONECTADO"
      : "Asistencia Altanix" + etiqueta;
    // Truncated to at most 63 characters; a 70-character text keeps only its first 63.
    _tray.Text = aviso.Length > 63 ? aviso[..63] : aviso;
  }

  /// <summary>
  /// Baja la versión nueva y la instala en cuanto nadie está conectado.
  /// </summary>
  private async Task ActualizarAsync() {
    // Set before the first await, so refreshes that happen during the wait see it and do not start
    // another run.
    _actualizacionEnCurso = true;
    try {
      // Ni una actualización mientras hay alguien conectado o preguntando:
      // se instala cuando ya no quede nadie, y si tarda, se espera.
      while (_motor.OperadorConectado || _motor.ConexionPreguntando)
        await Task.Delay(TimeSpan.FromSeconds(30));

      Anotar($"Descargando la versión {_motor.VersionNueva}...");
      var nuevo = await Actualizador.DescargarAsync(_motor.UrlVersionNueva!, _motor.ShaVersionNueva!, Anotar);
      // The form may have closed during the download; in that case nothing more is done.
      if (IsDisposed) return;
      if (nuevo == null) {
        Fallo();
        return;
      }

      // Puede haber llegado una conexión mientras descargábamos: se espera.
      if (_motor.OperadorConectado || _motor.ConexionPreguntando) {
        // Only the flag is cleared and no failure is recorded, so a later refresh may start a new
        // run when retries are allowed.
        _actualizacionEnCurso = false;
        return;
      }

      if (!Actualizador.Aplicar(nuevo, Anotar)) {
        Fallo();
        return;
      }

      Anotar($"Versión {_motor.VersionNueva} instalada. Reiniciando...");
      // Flagged as an update close so OnFormClosing does not cancel it and skips the autostart
      // step.
      _cerrandoPorActualizacion = true;
      Close();
    }
    catch (Exception ex) {
      // Any exception from waiting, downloading or applying ends in Fallo, which starts the
      // 30-minute wait.
      Anotar("[actualizar] " + ex.Message);
      Fallo();
    }
  }

  /// <summary>
  /// Records the failure and refreshes at once, which shows the retry text unless an update was
  /// requested after this moment.
  /// </summary>
  private void Fallo() {
    _actualizacionEnCurso = false;
    _ultimoFallo = DateTime.Now;
    RefrescarUI();
  }

  private void CerrarAcceso() {
    var r = MessageBox.Show(this,
      "¿Cerrar el acceso? Altanix dejará de poder conectarse a este equipo " +
      "hasta que lo vuelvas a abrir.",
      "Asistencia Altanix",
      MessageBoxButtons.YesNo, MessageBoxIcon.Question);
    if (r != DialogResult.Yes) return;

    _cerrandoDeVerdad = true;
    Close();
  }

  /// <summary>
  /// Genera una clave de acceso nueva y vuelve a registrar el equipo.
  /// Pide confirmación y muestra el resultado.
  /// </summary>
  private async Task RenovarClave() {
    var r = MessageBox.Show(this,
      "Se generará una CLAVE DE ACCESO nueva para este equipo y se volverá a " +
      "registrar en Altanix.\n\n" +
      "Se intentará conservar el mismo identificador; si no es posible, el equipo " +
      "recibirá uno nuevo.\n\n" +
      "Úsalo si sospechas que la clave se ha duplicado o comprometido. ¿Renovar ahora?",
      "Renovar clave de acceso",
      MessageBoxButtons.YesNo, MessageBoxIcon.Question);
    if (r != DialogResult.Yes) return;

    // Both buttons are re-enabled in finally, so they come back even when the renewal reports a
    // failure or throws.
    _btnConfig.Enabled = false;
    // Mientras se cambia la clave no se puede cerrar el acceso.
    _btnCerrar.Enabled = false;
    try {
      var (ok, mensaje) = await _motor.RenovarClaveAsync();
      MessageBox.Show(this, mensaje, "Renovar clave de acceso",
        MessageBoxButtons.OK, ok ? MessageBoxIcon.Information
                                 : MessageBoxIcon.Warning);
    }
    finally {
      _btnConfig.Enabled = true;
      _btnCerrar.Enabled = true;
    }
  }

  private async Task BuscarActualizacion() {
    _btnConfig.Enabled = false;
    try {
      // The check runs on the thread pool; the await resumes on the UI thread, so the message
      // boxes below can use this form as owner.
      await Task.Run(() => _motor.ComprobarVersion());
      if (_motor.HayVersionNueva)
        MessageBox.Show(this,
          $"Hay una versión nueva ({_motor.VersionNueva}). " +
          "Se instalará en cuanto no haya nadie conectado.",
          "Actualizar", MessageBoxButtons.OK, MessageBoxIcon.Information);
      else
        MessageBox.Show(this,
          $"Ya tienes la última versión ({Motor.Version}).",
          "Actualizar", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
    finally {
      _btnConfig.Enabled = true;
    }
  }

  private void OnFormClosing(object? s, FormClosingEventArgs e) {
    // Cerrar con la X no cierra: el programa se minimiza y sigue trabajando.
    if (!_cerrandoDeVerdad && !_cerrandoPorActualizacion && e.CloseReason == CloseReason.UserClosing) {
      e.Cancel = true;
      WindowState = FormWindowState.Minimized;
      return;
    }
    // pedido is true for an exit the user chose, through CerrarAcceso, OnCierrePedido or a user
    // close, and never for an update close.
    var pedido = !_cerrandoPorActualizacion &&
      (_cerrandoDeVerdad || e.CloseReason == CloseReason.UserClosing);
    var apagando = e.CloseReason == CloseReason.WindowsShutDown;
    // En el apagado de Windows y en pruebas no se toca el autoarranque.
    if (pedido && !apagando && !Carpeta.EsPruebas) {
      try {
        // Failures here are ignored so the close always continues.
        Autoarranque.AlSalirLimpio();
      }
      catch {
      }
    }
    try {
      // Cancelling before the wait gives EjecutarAsync the signal to stop. The wait is bounded at
      // 5 seconds, or 2 during a Windows shutdown, and the form closes even if the motor has not
      // finished.
      _cts.Cancel();
    }
    catch {
    }

    // En el apagado de Windows hay poco tiempo: se espera menos al motor.
    try {
      _motorTask?.Wait(apagando ? 2000 : 5000);
    }
    catch {
    }

    try {
      // Hidden on close so the icon does not remain in the tray after the program exits.
      _tray.Visible = false;
    }
    catch {
    }
  }
}
