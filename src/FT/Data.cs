/*
 * Defines the device's channel counts, the command and response ids, and the messages exchanged
 * with the device. Each Command writes its 32-bit id and then its body through OutputStream. Each
 * Response reads a 32-bit id and then its body through InputStream, and isValid checks that id
 * against the expected ResponseID. ExchangeDataOut carries output values to the device,
 * ExchangeDataIn carries inputs, counters, command ids and IR data back, and changed decides
 * whether one reading differs enough from another to count as a change.
 */
using System;
using System.Linq;
using System.Net.Sockets;

namespace FT
{  
	class Params
	{
		public const int nPwmOutputs    = 8;
		public const int nMotorOutputs  = 4;
		public const int nCounters      = 4;
		public const int nUniversalInputs = 8;
		public const int nIRChannels    = 4;
	}

	public class CommandID
	{
		public const uint QueryStatus  = 0xDC21219A;
		public const uint StartOnline  = 0x163FF61D;
		public const uint UpdateConfig = 0x060EF27E;
		public const uint ExchangeData = 0xCC3597BA;
		public const uint StopOnline   = 0x9BE5082C;
	}

	public class ResponseID
	{
		public const uint QueryStatus  = 0xBAC9723E;
		public const uint StartOnline  = 0xCA689F75;
		public const uint UpdateConfig = 0x9689A68C;
		public const uint ExchangeData = 0x4EEFAC41;
		public const uint StopOnline   = 0xFBF600D2;
	}

	public abstract class Command
	{
		public abstract void writeTo(OutputStream oStream);
	}

	public abstract class Response
	{
		public uint id;

		/// <summary>
		/// Because the id is read before the body, isValid can only be checked after the full body
		/// has been consumed.
		/// </summary>
		public void readFrom(InputStream iStream)
		{
			id = iStream.readUInt();
			_readFrom(iStream);
		}

		abstract protected void _readFrom(InputStream iStream);

		public abstract bool isValid();
	}

	public class CommandExchangeData : Command
	{
		private ExchangeDataOut data;

		public CommandExchangeData(ExchangeDataOut data)
		{
			this.data = data;
		}

        public override void writeTo(OutputStream oStream)
		{
			oStream.writeUInt(CommandID.ExchangeData); 	// Kommando-ID
            data.writeTo(oStream);
		}
	}

	public class ResponseExchangeData : Response
	{
		private ExchangeDataIn data = new ExchangeDataIn();

        /// <summary>
        /// Fields are read in wire order: 8 inputs, then four 4-element arrays, all as
        /// little-endian 16-bit values, then the sound id, one 5-byte record per ir entry and one
        /// trailing byte that is discarded. With ir.Length 5 that makes 76 bytes after the id.
        /// </summary>
        override protected void _readFrom(InputStream iStream)
		{
			iStream.readInt16(data.m_universalInputs);      
			iStream.readInt16(data.m_counter_input);   
			iStream.readInt16(data.m_counter_value);    
			iStream.readInt16(data.m_counter_command_id);
			iStream.readInt16(data.m_motor_command_id);
			data.m_sound_command_id = iStream.readUInt16();
			for (int i = 0; i < data.ir.Length; i++)
			{
				data.ir[i]._readFrom( iStream );
			}
            iStream.readInt8();
		}

	    public override bool isValid()
	    {
	        return (this.id == ResponseID.ExchangeData);
	    }

	    public ExchangeDataIn getData()
	    {
	        return data;
	    }
	}

	public class CommandUpdateConfig : Command
	{
	    X1config data;
		/// <summary>
		/// Starts at 0x2091 and rises by one on each inc call; writeTo sends the current value.
		/// </summary>
		short m_config_id = 0x2091;
		short m_extension_id = 0;

		public CommandUpdateConfig(X1config data)
		{
			this.data = data;
		}

		public void inc()
		{
			m_config_id++;
		}

        /// <summary>
        /// Layout: command id, config id, extension id, then the X1config bytes.
        /// </summary>
        public override void writeTo(OutputStream oStream)
		{

			oStream.writeUInt(CommandID.UpdateConfig); 	// Kommando-ID
			oStream.writeInt16(m_config_id);
			oStream.writeInt16(m_extension_id);
            data.writeTo(oStream);          
		}
	}

	public class ResponseUpdateConfig : Response
	{
		override protected void _readFrom(InputStream iStream)
		{
			// data ist leer
		}
	    public override bool isValid()
	    {
	        return (this.id == ResponseID.UpdateConfig);
	    }
	}

	public class ExchangeDataOut
	{
		public short[] m_pwmOutputValues = new short[Params.nPwmOutputs];
		public short[] m_motor_master    = new short[Params.nMotorOutputs];
		public short[] m_motor_distance  = new short[Params.nMotorOutputs];
		public short[] m_motor_command_id= new short[Params.nMotorOutputs];
		public short[] m_counter_reset_command_id = new short[Params.nCounters];
		public ushort m_sound_command_id;
		public ushort m_sound_index;
		public ushort m_sound_repeat;

	    /// <summary>
	    /// Writes 8 PWM values, four 4-element arrays and three sound fields, all as little-endian
	    /// 16-bit values, then two zero bytes, 56 bytes in all.
	    /// </summary>
	    public void writeTo( OutputStream oStream )
		{
			oStream.writeInt16(m_pwmOutputValues);
			oStream.writeInt16(m_motor_master);
			oStream.writeInt16(m_motor_distance);
			oStream.writeInt16(m_motor_command_id);
			oStream.writeInt16(m_counter_reset_command_id);
			oStream.writeUInt16(m_sound_command_id);
			oStream.writeUInt16(m_sound_index);
			oStream.writeUInt16(m_sound_repeat);
			oStream.writeInt16(0);    // padding
		}
	}

	/// <summary>
	/// Five bytes per record: four signed coordinates, then a byte of bits.
	/// </summary>
	public  struct IR
	{
	    public sbyte m_ir_leftX, m_ir_leftY, m_ir_rightX, m_ir_rightY;
	    public byte m_ir_bits;

	    public void _readFrom(InputStream iStream)
	    {
	        m_ir_leftX = iStream.readInt8();
	        m_ir_leftY = iStream.readInt8();
	        m_ir_rightX = iStream.readInt8();
	        m_ir_rightY = iStream.readInt8();
	        m_ir_bits = iStream.readUInt8();
	    }
	}

	public class ExchangeDataIn
	{
		public short[] m_universalInputs = new short[Params.nUniversalInputs]; // u. input analog in mV or Ohm
		public short[] m_counter_input =   new short[Params.nCounters]; 
		public short[] m_counter_value =   new short[Params.nCounters]; 
		public short[] m_counter_command_id = new short[Params.nCounters]; 
		public short[] m_motor_command_id = new short[Params.nMotorOutputs];
		public ushort m_sound_command_id;
	    public IR[] ir = new IR[5];


		/// <summary>
		/// Takes each universal input's difference as an int, so subtracting two shorts cannot
		/// overflow. Ultrasonic inputs count as changed from a difference of 2 and others from 16,
		/// and an input whose value in this object is 1 or less changes on any difference. For
		/// example, 500 to 510 on an analog input is not a change, while 20 to 22 on an ultrasonic
		/// input is, and so is 0 to 1. Any difference in motor or counter command ids, counter
		/// values or the sound id also counts.
		/// </summary>
		public bool changed( ExchangeDataIn other, X1config cfg )
		{
            for( int i=0; i<Params.nUniversalInputs;i++)
            {
                int d = Math.Abs(other.m_universalInputs[i]- this.m_universalInputs[i]);
                int threshold = cfg.uni[i].getMode() == InputMode.ULTRASONIC ? 2 : 16;
                if (d >= threshold)
                    return true;
                if ( this.m_universalInputs[i] <= 1 && d > 0)
                    return true;

            }

            if (!other.m_motor_command_id.SequenceEqual(this.m_motor_command_id))
                return true;
            if (!other.m_counter_value.SequenceEqual(this.m_counter_value))
                return true;
            if (!other.m_counter_command_id.SequenceEqual(this.m_counter_command_id))
                return true;
            if (other.m_sound_command_id != this.m_sound_command_id)
                return true;

            return false;
		}
	}
}
