namespace CyraLor;

/// <summary>SKELETON until the main-window issue lands.</summary>
internal sealed class MainForm : Form
{
    public MainForm(CabinetClient api, bool tray, bool updatedJustNow, bool updateNow) { Text = "CyraLor"; Icon = Program.AppIcon; }
    public void ActivateFromLink() { Show(); Activate(); }
}
