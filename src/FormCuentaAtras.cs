/*
 * La pregunta antes de una conexión de Altanix, con una cuenta atrás de 30 segundos. Permitir
 * cierra con OK; Rechazar, o que nadie conteste a tiempo, cierra con Cancel.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AccesoSSH;

/// <summary>¿Dejar que Altanix se conecte? Si nadie responde, no.</summary>
public sealed class FormCuentaAtras : Form
{
    private readonly System.Windows.Forms.Timer _reloj = new() { Interval = 1000 };
    private readonly Label _lblCuenta = new();
    private int _quedan = 30;

    public FormCuentaAtras(string? mensaje)
    {
        Text = "Asistencia Altanix";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(450, 200);
        MinimizeBox = false;
        MaximizeBox = false;
        ControlBox = false;
        TopMost = true;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9.5f);
        Icono.Aplicar(this);

        var pregunta = new Label
        {
            Bounds = new Rectangle(16, 12, 420, 80),
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            Text = mensaje ?? "Altanix quiere conectarse a este equipo para darte asistencia.\n¿Lo permites?",
        };
        _lblCuenta.Bounds = new Rectangle(16, 96, 420, 26);
        _lblCuenta.ForeColor = Color.FromArgb(120, 120, 120);
        var btnPermitir = new Button { Text = "Permitir", Bounds = new Rectangle(232, 140, 95, 42), DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat };
        var btnRechazar = new Button { Text = "Rechazar", Bounds = new Rectangle(337, 140, 95, 42), DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
        Controls.AddRange(new Control[] { pregunta, _lblCuenta, btnPermitir, btnRechazar });
        CancelButton = btnRechazar;

        MostrarCuenta();
        // A cero se cierra como si se hubiera pulsado Rechazar: nadie ha dado permiso.
        _reloj.Tick += (_, _) =>
        {
            _quedan--;
            MostrarCuenta();
            if (_quedan <= 0) DialogResult = DialogResult.Cancel;
        };
        Shown += (_, _) => _reloj.Start();
        FormClosed += (_, _) => _reloj.Dispose();
    }

    private void MostrarCuenta() => _lblCuenta.Text = $"Si nadie responde, se rechaza en {_quedan} s.";
}
