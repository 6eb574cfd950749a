/*
 * Describes the controller configuration sent to the device and writes it in the device's byte
 * layout. InputConfig maps each InputMode to a mode byte plus a digital flag and back. X1config
 * holds one such entry per universal input along with the motor, counter and motor-config fields,
 * and its writeTo emits them in a fixed order that the receiver must read the same way.
 */
using System;

namespace FT
{
	public class Cfg
	{
		public const int IZ_MOTOR = Params.nMotorOutputs;
		public const int IZ_UNI_INPUT   = Params.nUniversalInputs;
		public const int IZ_COUNTER     = Params.nCounters;
		public const int IZ_PWM_CHAN    = Params.nPwmOutputs;
	}

	public enum InputMode
	{
		ANALOG_10V, ANALOG_5KOHM, DIGITAL_10V, DIGITAL_5KOHM, ULTRASONIC
	}

	public struct CounterConfig
	{
		public byte mode;
		public byte padding0;
		public byte padding1;
		public byte padding2;
	}

    public struct InputConfig
	{
		byte mode;
		bool digital;
        /// <summary>
        /// The ANALOG and DIGITAL variants share mode bytes 0 and 1 and differ only in the flag,
        /// while ULTRASONIC uses mode 3 with the flag off. Values outside the enum leave the fields
        /// unchanged.
        /// </summary>
        public void setMode(InputMode m)
        {
            switch(m)
            {
                case InputMode.ANALOG_10V:
                    mode = 0; digital = false;
                    break;
                case InputMode.ANALOG_5KOHM:
                    mode = 1; digital = false;
                    break;
                case InputMode.DIGITAL_10V:
                    mode = 0; digital = true;
                    break;
                case InputMode.DIGITAL_5KOHM:
                    mode = 1; digital = true;
                    break;
                case InputMode.ULTRASONIC:
                    mode = 3; digital = false;
                    break;
            }
        }

        /// <summary>
        /// Mode 3 reads as ULTRASONIC whatever the flag; any other pair that setMode does not
        /// produce throws. A default struct, mode 0 and flag false, reads as ANALOG_10V.
        /// </summary>
        public InputMode getMode()
        {
            if(digital)
            {
                if (mode == 0)
                    return InputMode.DIGITAL_10V;
                if (mode == 1)
                    return InputMode.DIGITAL_5KOHM;
            }
            else
            {
                if (mode == 0)
                    return InputMode.ANALOG_10V;
                if (mode == 1)
                    return InputMode.ANALOG_5KOHM;
            }
            if (mode == 3)
                return InputMode.ULTRASONIC;

            throw new Exception("error");
        }

		/// <summary>
		/// Four bytes per input: the mode, the flag as 0 or 1, then two 0xff bytes.
		/// </summary>
		public void writeTo( OutputStream oStream)
		{
			oStream.writeUInt8 (mode);
			oStream.writeBool (digital);
			oStream.writeUInt8 (0xff);
			oStream.writeUInt8 (0xff);
		}


	}

	public class X1config
	{
		public byte pgm_state_req;
	    public bool old_FtTransfer;
		public byte padding0; 
		public byte padding1;
		public bool[]        motor;
        public InputConfig      [] uni;
		public CounterConfig[] cnt;
		public short []     motor_config;

		public X1config()
		{
			 motor = new bool[Params.nMotorOutputs];
			 uni = new InputConfig[ Params.nUniversalInputs ];
			 cnt = new CounterConfig[ Params.nCounters ];
			 motor_config = new short[ 16 ];
		}

	    /// <summary>
	    /// With the array sizes from the constructor this writes 4 header bytes, 4 motor flags, 8
	    /// inputs of 4 bytes, 4 counters of 4 bytes and 16 two-byte values, 88 bytes in all.
	    /// </summary>
	    public void writeTo(OutputStream oStream)
		{
			oStream.writeUInt8( pgm_state_req );
			oStream.writeBool( old_FtTransfer );
			oStream.writeUInt8( padding0 );
			oStream.writeUInt8( padding1 );

			foreach(bool mot in this.motor)
			{
				oStream.writeBool( mot );
			}
			foreach(InputConfig uni in this.uni)
			{
				uni.writeTo( oStream );
			}
			foreach(CounterConfig cnt in this.cnt)
			{
				oStream.writeUInt8( cnt.mode );
				oStream.writeUInt8( cnt.padding0 );
				oStream.writeUInt8( cnt.padding1 );
				oStream.writeUInt8( cnt.padding2 );
			}
			foreach(short mc in this.motor_config)
			{
				oStream.writeInt16( mc );
			}
		}
	}
}
