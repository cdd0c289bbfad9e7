/*
 * Import / Export saves from the ready page and the launcher: the player picks the zip, and a
 * message says when there is nothing to export or the zip holds no saves.
 */
using System.IO;
using System.Windows;

namespace HookshotBuilder;

internal static partial class Saves
{
    public static void Run(Window owner, string folder, bool import)
    {
        try
        {
            if (import)
            {
                var open = new Microsoft.Win32.OpenFileDialog { Filter = "Saves (*.zip)|*.zip", Title = "Import saves" };
                if (open.ShowDialog(owner) != true) return;
                if (!Import(folder, open.FileName))
                    MessageBox.Show(owner, "That zip holds no saves.", "KAIROS");
                else
                    MessageBox.Show(owner, "The saves are imported. The ones that were there are kept beside them in " + folder + ".", "KAIROS");
            }
            else
            {
                var save = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Saves (*.zip)|*.zip", Title = "Export saves",
                    FileName = "KAIROS saves " + DateTime.Now.ToString("yyyy-MM-dd") + ".zip"
                };
                if (save.ShowDialog(owner) != true) return;
                if (!Export(folder, save.FileName))
                    MessageBox.Show(owner, "This game folder has no saves yet.", "KAIROS");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(owner, "The saves could not be moved: " + ex.Message, "KAIROS");
        }
    }
}
