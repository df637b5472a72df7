// Stand-in for AmalvaRotor.exe: shows its own version in a message box when started.
using System.Windows.Forms;

namespace AmalvaRotor
{
    public static class Program
    {
        public static void Main()
        {
            MessageBox.Show("AmalvaRotor " + Application.ProductVersion, "AmalvaRotor");
        }
    }
}
