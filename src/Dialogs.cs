using System;
using System.Threading;
using System.Windows.Forms;

namespace FateMusicPlayer
{
    /// <summary>
    /// File dialogs. Each one is opened on a separate STA thread; failures are logged rather than thrown.
    /// </summary>
    static class Dialogs
    {
        /// <summary>Open one audio file. Null when the player backs out.</summary>
        internal static string PickAudioFile()
        {
            string result = null;
            Run(delegate
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Title = "Add a song";
                    dialog.Filter = "Audio files (*.ogg;*.wav;*.mp3;*.aiff)|*.ogg;*.wav;*.mp3;*.aiff|All files (*.*)|*.*";
                    dialog.CheckFileExists = true;
                    dialog.Multiselect = false;
                    if (dialog.ShowDialog() == DialogResult.OK) result = dialog.FileName;
                }
            });
            return result;
        }

        /// <summary>Asks where a pack export should be written. Null when the player backs out.</summary>
        internal static string PickExportFile(string suggested)
        {
            string result = null;
            Run(delegate
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = "Export song pack";
                    dialog.Filter = "Thunderstore package (*.zip)|*.zip";
                    dialog.FileName = suggested;
                    dialog.OverwritePrompt = true;
                    if (dialog.ShowDialog() == DialogResult.OK) result = dialog.FileName;
                }
            });
            return result;
        }

        /// <summary>
        /// Runs the work on a new thread and blocks the caller until the dialog closes; exceptions
        /// are captured and logged instead of thrown.
        /// </summary>
        static void Run(Action work)
        {
            Exception failure = null;
            Thread thread = new Thread(delegate()
            {
                try { work(); }
                catch (Exception e) { failure = e; }
            });
            // A background thread cannot keep the game process alive if a dialog is still open at
            // exit.
            thread.IsBackground = true;
            // Windows Forms file dialogs need a single-threaded apartment; the Unity main thread
            // does not provide one.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Join blocks the calling thread, so the game waits while the dialog is open, and
            // result is set before the caller reads it.
            thread.Join();

            // Only failures are logged; backing out of the dialog leaves the result null with no
            // message.
            if (failure != null && FateMusicPlayerPlugin.LogSource != null)
                FateMusicPlayerPlugin.LogSource.LogError("The file window could not open: " + failure.Message);
        }
    }
}
