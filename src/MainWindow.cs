using System;
using System.Threading;
using System.Windows.Forms;

static class MainWindow
{
    /// <summary>
    /// Builds the window that sets up the local engine when shown and reports each step in its
    /// single status line.
    /// </summary>
    public static Form Create()
    {
        Form form = new Form() { Text = "CrewEvo Preview" };
        Label status = new Label() { Dock = DockStyle.Fill };
        form.Controls.Add(status);
        CancellationTokenSource cancel = new CancellationTokenSource();
        bool running = false;
        form.Shown += async (sender, e) =>
        {
            running = true;
            try
            {
                // Install reports nothing when the engine is already there, so the line says so here.
                if (EngineSetup.Ready) status.Text = "Local engine ready.";
                else await EngineSetup.Install(text => status.Text = text, cancel.Token);
            }
            catch (Exception error)
            {
                // The innermost message names the cause (an unknown host, say) rather than the
                // wrapper's generic text.
                status.Text = error.GetBaseException().Message;
            }
            finally
            {
                running = false;
                if (cancel.IsCancellationRequested) form.Close();
            }
        };
        form.FormClosing += (sender, e) =>
        {
            // The window stays until Install has ended, so that its finally removes the staging
            // folder before the program exits.
            if (!running) return;
            e.Cancel = true;
            cancel.Cancel();
        };
        return form;
    }
}
