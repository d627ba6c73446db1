/*
 * A plain list of Check items, usable as a named XAML collection.
 */
using System.Collections.Generic;

namespace Workflow
{
    public class Checks : List<Check> { }
}
