/*
 * An empty public class whose only member is a parameterless constructor that does nothing.
 */
using System.Drawing.Imaging;
using System.Runtime.ExceptionServices;
using System.Security;

namespace WELLEVIK
{
    public class BitmapEx
    {
        
    public BitmapEx()
    {
    }
    }
}
