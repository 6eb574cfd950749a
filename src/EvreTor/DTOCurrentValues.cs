/*
 * Copies the device's latest universal input and counter arrays into this object's public fields,
 * which JSONHelper turns into the changed, current and update replies.
 */
using FT;

namespace EvreTor
{
  public class DTOCurrentValues
  {
    public short[] universalInputs;
    public short[] counterValues;

    public void set(FTDevice dev)
    {
      ExchangeDataIn s = dev.getSensors();
      universalInputs = (short[])s.m_universalInputs.Clone();
      counterValues = (short[])s.m_counter_value.Clone();
    }
  }
}
