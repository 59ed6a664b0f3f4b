/*
 * Caches the icon extracted from the running executable and applies it to forms, falling back to
 * the generic application icon when extraction throws.
 */
using System;
using System.Windows.Forms;

namespace AccesoSSH {
  /// <summary>Icono de la aplicación: el del propio .exe.</summary>
  public static class Icono {
      /// <summary>
      /// Filled on the first read of Actual and returned as is on every later read.
      /// </summary>
      private static System.Drawing.Icon? _icono;

      /// <summary>El icono del propio .exe; si no se puede leer, el genérico de aplicación.</summary>
      public static System.Drawing.Icon? Actual {
        get {
          if (_icono != null)
            return _icono;
          try {
            _icono = System.Drawing.Icon.ExtractAssociatedIcon(
              Environment.ProcessPath!);
          } catch {
            // The fallback is cached as well, so a failed extraction is never retried.
            _icono = System.Drawing.SystemIcons.Application;
          }
          return _icono;
        }
      }

      /// <summary>Pone el icono en la ventana. Silencioso si no se puede leer.</summary>
      public static void Aplicar(Form f) {
        try {
          if (Actual != null)
            f.Icon = Actual;
        }
        catch {
        }
      }

  }
}
