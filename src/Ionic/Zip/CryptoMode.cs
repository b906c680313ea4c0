/*
 * Picks the direction of a cipher pass: Encrypt (0) or Decrypt (1).
 */
namespace Ionic.Zip
{
  internal enum CryptoMode
  {
    Encrypt = 0,
    Decrypt = 1,
  }
}
