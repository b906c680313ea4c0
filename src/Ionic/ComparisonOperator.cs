/*
 * Lists six comparison operators, each carrying its symbol as the DescriptionAttribute text.
 */
using System.ComponentModel;
using Ionic.Zlib;

namespace Ionic
{
  internal enum ComparisonOperator
  {
    [Description(">")] GreaterThan,
    [Description(">=")] GreaterThanOrEqualTo,
    [Description("<")] LesserThan,
    [Description("<=")] LesserThanOrEqualTo,
    [Description("=")] EqualTo,
    [Description("!=")] NotEqualTo
  }
}
