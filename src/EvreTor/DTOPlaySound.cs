/*
 * Holds the sound index parsed from a sound request body.
 */
namespace EvreTor
{
  public class DTOPlaySound
  {
    public int idx;
  }
}
