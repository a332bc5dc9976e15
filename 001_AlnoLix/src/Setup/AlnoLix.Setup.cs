using System.IO.Compression;
using System.Windows.Forms;

namespace AlnoLix.Setup
{
}
