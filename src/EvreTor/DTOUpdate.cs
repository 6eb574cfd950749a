/*
 * Writes a partial update, parsed from JSON, into a device's control and config objects, and the
 * exchange loop of FTDevice then sends those objects. A null array or a null element leaves that
 * part unchanged. Raw pwm values are applied before motors, so a motor entry wins for its two
 * outputs.
 */
using System;
using FT;

namespace EvreTor
{
  public class DTOMotor
  {
    public int speed;
    public short distance;
    public short master;
  }

  public class DTOUpdate
  {
    public short?[] pwmOutputValues;
    public DTOMotor[] motors;
    public InputMode?[] inputModes;
    public bool?[] counterResets;

    public void apply(FTDevice dev)
    {
      ExchangeDataOut ctl = dev.getControl();
      X1config cfg = dev.getConfig();

      for (int i = 0; pwmOutputValues != null && i < pwmOutputValues.Length; i++)
      {
        if (pwmOutputValues[i] == null) continue;
        ctl.m_pwmOutputValues[i] = pwmOutputValues[i].Value;
        // Raw pwm on output i takes motor i/2 out of motor mode. For example, output 5 frees motor
        // 2.
        cfg.motor[i / 2] = false;
      }

      for (int i = 0; motors != null && i < motors.Length; i++)
      {
        DTOMotor m = motors[i];
        if (m == null) continue;
        cfg.motor[i] = true;
        // The sign of the speed picks the output within the pair. A speed of -200 gives 0 on
        // output 2i and 200 on output 2i+1.
        ctl.m_pwmOutputValues[2 * i]     = (short)Math.Max(m.speed, 0);
        ctl.m_pwmOutputValues[2 * i + 1] = (short)Math.Max(-m.speed, 0);
        ctl.m_motor_distance[i] = m.distance;
        ctl.m_motor_master[i] = m.master;
        ctl.m_motor_command_id[i]++;
      }

      for (int i = 0; inputModes != null && i < inputModes.Length; i++)
      {
        if (inputModes[i] != null)
          cfg.uni[i].setMode(inputModes[i].Value);
      }

      for (int i = 0; counterResets != null && i < counterResets.Length; i++)
      {
        if (counterResets[i] == true)
          ctl.m_counter_reset_command_id[i]++;
      }
    }
  }
}
