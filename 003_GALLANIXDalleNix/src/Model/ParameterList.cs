/*
 * Concrete Parameter list type that MessageLoader uses as the XAML root.
 */
using System.Collections.Generic;

namespace GALLANIX.DalleNix.Model
{
    public class ParameterList : List<Parameter>
    {
    }
}
