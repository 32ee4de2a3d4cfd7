/*
 * Setting Parent subscribes to the form's Load, Move, Resize and FormClosing events, so
 * RegistryPath and any handlers should be in place before the form loads. Move and Resize track
 * the last normal bounds and the last non-minimized state, and closing writes those tracked values
 * rather than the live form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Zapamiętuje położenie, rozmiar i stan okna w HKCU\RegistryPath: odczyt przy Load okna,
/// zapis przy zamknięciu; obie chwile zgłasza zdarzeniami z otwartym kluczem.
/// Wspólna dla AdChart (Wykres) i ZaldaRex (Okna.Certyfikaty).
/// </summary>
public class PersistWindowState
{
	public delegate void WindowStateDelegate(object sender, RegistryKey key);

	public event WindowStateDelegate LoadStateEvent;
	public event WindowStateDelegate SaveStateEvent;

	private Form m_parent;
	private string m_regPath = "";
	/// <summary>
	/// Bounds from the last time the form was in the Normal state, so closing while maximized still
	/// saves the restored size.
	/// </summary>
	private Rectangle m_normal;
	private FormWindowState m_state = FormWindowState.Normal;

	public Form Parent
	{
		get { return m_parent; }
		set
		{
			m_parent = value;
			m_parent.Load += new EventHandler(OnLoad);
			m_parent.Move += new EventHandler(OnResize);
			m_parent.Resize += new EventHandler(OnResize);
			m_parent.FormClosing += new FormClosingEventHandler(OnClosing);
		}
	}

	public string RegistryPath
	{
		get { return m_regPath; }
		set { m_regPath = value; }
	}

	/// <summary>
	/// Minimized is never recorded, so a form closed while minimized reopens in its previous Normal
	/// or Maximized state.
	/// </summary>
	private void OnResize(object sender, EventArgs e)
	{
		if (m_parent.WindowState == FormWindowState.Normal)
			m_normal = m_parent.Bounds;
		if (m_parent.WindowState != FormWindowState.Minimized)
			m_state = m_parent.WindowState;
	}

	private void OnLoad(object sender, EventArgs e)
	{
		using (RegistryKey oKey = Registry.CurrentUser.OpenSubKey(m_regPath))
		{
			if (oKey != null)
			{
				// Missing values fall back to the form's current ones; stored values must be
				// DWORDs for the int casts to succeed.
				int nLeft = (int)oKey.GetValue("Left", m_parent.Left);
				int nTop = (int)oKey.GetValue("Top", m_parent.Top);
				int nWidth = (int)oKey.GetValue("Width", m_parent.Width);
				int nHeight = (int)oKey.GetValue("Height", m_parent.Height);
				// A manual start position stops Windows from placing the form over the restored
				// Left and Top.
				m_parent.StartPosition = FormStartPosition.Manual;
				m_parent.Bounds = new Rectangle(nLeft, nTop, nWidth, nHeight);
				m_parent.WindowState = (FormWindowState)(int)oKey.GetValue("WindowState", (int)m_parent.WindowState);

				if (LoadStateEvent != null)
					LoadStateEvent(this, oKey);
			}
		}
		// Seeds the tracked bounds and state from the restored form, in case it closes without
		// being moved or resized.
		OnResize(sender, e);
	}

	private void OnClosing(object sender, FormClosingEventArgs e)
	{
		using (RegistryKey oKey = Registry.CurrentUser.CreateSubKey(m_regPath))
		{
			oKey.SetValue("Left", m_normal.Left);
			oKey.SetValue("Top", m_normal.Top);
			oKey.SetValue("Width", m_normal.Width);
			oKey.SetValue("Height", m_normal.Height);
			oKey.SetValue("WindowState", (int)m_state);

			if (SaveStateEvent != null)
				SaveStateEvent(this, oKey);
		}
	}
}
