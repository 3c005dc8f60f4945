using System.Windows.Media.Imaging;

namespace MaintenanceWorker.Forms;

/// <summary>
/// Ikone iz Resources/ za WPF dijaloge i gumbe.
/// </summary>
public static class AppIcons
{
    /// <summary>
    /// Loads a file embedded under Resources/. px &gt; 0 decodes it to that width, keeping the
    /// aspect ratio, to save memory. Freeze makes the bitmap read-only and usable from any thread.
    /// Any failure, including a missing resource, returns null rather than throwing.
    /// </summary>
    public static BitmapImage? Get(string fileName, int px = 0)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri($"pack://application:,,,/Resources/{fileName}");
            if (px > 0)
                bmp.DecodePixelWidth = px;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            return null;
        }
    }

    // Spremi/Ne spremi
    public static BitmapImage? Save => Get("SAVE.ICO");
    public static BitmapImage? NoSave => Get("SAVENO.ICO");

    // CRUD: Dodaj (INSERT), Uredi (EDIT), Obriši (DELETE), košara (DeleteBin)
    public static BitmapImage? Insert => Get("INSERT.ICO");
    public static BitmapImage? Edit => Get("EDIT.ICO");
    public static BitmapImage? Delete => Get("DELETE.ICO");
    public static BitmapImage? DeleteBin => Get("Delete_bin.ICO");

    // Vrati
    public static BitmapImage? Undo => Get("Undo.ico");

    public static BitmapImage? Settings => Get("PODESI.ICO");   // Postavke
    public static BitmapImage? Exit => Get("Exit.ico");          // Izlaz iz programa

    public static BitmapImage? At => Get("at.ico");
    public static BitmapImage? Search => Get("Search.ico");
    public static BitmapImage? Mount => Get("Mount.ico");           // montiraj disk
    public static BitmapImage? Unmount => Get("UnMount.ico");       // odmontiraj disk

    public static BitmapImage? Info => Get("Info.ico");
    public static BitmapImage? Update => Get("Update.ico");                 // web nadogradnja
    public static BitmapImage? Download => Get("arrow_download_regular.ico");

    public static BitmapImage? CaretUp => Get("caret_up_filled.ico");       // pomakni stavku gore
    public static BitmapImage? CaretDown => Get("caret_down_filled.ico");   // pomakni stavku dolje
    public static BitmapImage? Changelog => Get("document_bullet_list_regular.ico");

    public static BitmapImage? Upute => Get("book_question_mark_regular.ico"); // otvori uputnik

    public static BitmapImage? Theme => Get("LightDarkTheme.ico"); // promjena teme
}
