/*
 * Names the ways to join conditions: none, AND, OR and XOR.
 */
using Ionic.Zlib;


namespace Ionic
{
  internal enum LogicalConjunction
  {
    NONE,
    AND,
    OR,
    XOR,
  }
}
