/*
 * Entry point that shows the installer window modally until the window closes.
 */
namespace VelnoTor;

public class Program
{
    public const int DevVersionNumber = 16;
    public const int ProdVersionNumber = 2;

    /// <summary>
    /// The production number, compared as text with the published installer version.
    /// </summary>
    public static int VersionNumber => ProdVersionNumber;

    static void Main(string[] args)
    {
        var mainForm = new MainForm();
        mainForm.ShowDialog();
    }
}
