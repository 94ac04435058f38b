/*
 * Packs typed values into byte arrays and unpacks them again, and copies the whole object to and
 * from bytes through the runtime marshaller. Values are written and read one at a time at a shared
 * cursor `c`, passed by reference, which each call moves past the bytes it touched. A reader must
 * therefore take fields in the same order, with the same type codes and the same `twiddle` flags,
 * that the writer used. The `eSvValueTypes` dispatchers hand each value to a typed overload, and
 * most of those overloads run it through the `TwoByte`, `FourByte` or `EightByte` helpers. Strings
 * and blocks carry a length prefix. Most failures are rethrown as `ArrayOverrunException`, which
 * reports the array length and the cursor.
 */
using System;
using TELTANEX.VALRIBEX.TeltaNexEventLog;

namespace TELTANEX.VALRIBEX.Networking
{
  /// <summary>
  /// Sequential layout with `Pack=1` means the marshalled form places the fields in declaration
  /// order with no padding between them, which is what `SizeOf()`, `ToByteArray()` and
  /// `FromByteArray(byte[])` copy.
  /// </summary>
  [System.Runtime.InteropServices.StructLayout( System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1 )]
  public class M_IQMESSAGE
  {
    /// <summary>
    /// The default does nothing; being virtual, it can be overridden, and the protected `Twiddle`
    /// overloads below are available to an override.
    /// </summary>
    public virtual void Twiddle()
    {
    }

    /// <summary>
    /// Chooses the typed overload by the exact runtime type of the boxed value, then boxes the
    /// result back into `val`. The comparison is exact, so a boxed enum or a `long` matches no
    /// branch.
    /// </summary>
    protected void Twiddle( ref object val )
    {
      // A null reference has no runtime type to dispatch on, so it is rejected before any
      // `GetType` call.
      if( val == null )
        throw new UninitializedException("object 'val' is not initialized");

      if( val.GetType() == typeof(short)  )
      {
        // Unboxing into a local is needed because a `ref` to the typed overload cannot point into
        // the boxed object; the new box replaces the caller's reference.
        short v = (short)val;
        Twiddle( ref v);
        val = v;
        return;
      }

      if( val.GetType() == typeof(ushort) )
      {
        ushort v = (ushort)val;
        Twiddle( ref v);
        val = v;
        return;
      }

      if( val.GetType() == typeof(int)    )
      {
        int v = (int)val;
        Twiddle( ref v);
        val = v;
        return;
      }
    
      if( val.GetType() == typeof(uint) )
      {
        uint v = (uint)val;
        Twiddle( ref v);
        val = v;
        return;
      }

      if( val.GetType() == typeof(ulong) )
      {
        ulong v = (ulong)val;
        Twiddle( ref v);
        val = v;
        return;
      }
    
      if( val.GetType() == typeof(float) )
      {
        float v = (float)val;
        Twiddle( ref v    );
        val = v;
        return;
      }
    
      if( val.GetType() == typeof(double) )
      {
        double v = (double)val;
        Twiddle( ref v    );
        val = v;
        return;
      }
    
      // Single-byte values and strings are returned untouched, with no exception.
      if(  val.GetType() == typeof(sbyte ) ||
           val.GetType() == typeof(byte  ) ||
           val.GetType() == typeof(string)    )
        return;

      // Byte arrays are also passed through unchanged.
      if( val.GetType() == typeof(byte[])  )
        return;

      // Any other type ends here, including `long`, `char`, `bool` and `decimal`.
      throw new InvalidTypeException(string.Format("object 'val' is invalid type: {0}",val.GetType()));
    }    

    protected void Twiddle( ref short val )
    {
      // Each typed `Twiddle` wraps the value in the size-matched helper, runs the helper's own
      // `Twiddle`, and reads the result back through the matching typed view: `val`, `uval`,
      // `lval`, `fval` or `dval`.
      TwoByte  TB = new TwoByte( val );
      TB.Twiddle();
      val = TB.val;
    }

    protected void Twiddle( ref ushort val )
    {
      TwoByte  TB = new TwoByte( val );
      TB.Twiddle();
      val = TB.uval;
    }

    protected void Twiddle( ref int val )
    {
      FourByte FB = new FourByte( val );
      FB.Twiddle();
      val = FB.val;
    }

    protected void Twiddle( ref uint val )
    {
      FourByte FB = new FourByte( val );
      FB.Twiddle();
      val = FB.uval;
    }

    protected void Twiddle( ref ulong val )
    {
      EightByte EB = new EightByte( val );
      EB.Twiddle();
      val = EB.lval;
    }

    protected void Twiddle( ref float val )
    {
      FourByte FB = new FourByte( val );
      FB.Twiddle();
      val = FB.fval;
    }

    protected void Twiddle( ref double val )
    {
      EightByte EB = new EightByte(val);
      EB.Twiddle();
      val = EB.dval;
    }

    /// <summary>
    /// Writes `val` at `c` in the layout chosen by the type code and advances `c` by the bytes
    /// written. The unboxing casts require the boxed type to be exactly the one the code names, so
    /// a boxed `int` passed with `Word` throws `InvalidCastException`. The `twiddle` flag reaches
    /// only the 2-, 4- and 8-byte numeric cases.
    /// </summary>
    protected void ToByteArray( byte[] array, eSvValueTypes eSvValueType, object val, ref int c, bool twiddle )
    {
      if( val == null )
        throw new UninitializedException("object 'val' is not initialized");

      switch(eSvValueType)
      {
        // `Byte` is signed and `UByte` unsigned; the numeric names follow the same pattern, for
        // example `Long` is a 32-bit `int` and `ULong64` a 64-bit `ulong`.
        case( eSvValueTypes.Byte  ):
          ToByteArray( array, (sbyte )val,ref c );
        break;
        case( eSvValueTypes.UByte  ):
          ToByteArray( array, (byte  )val,ref c );
        break;
        case( eSvValueTypes.Word   ):
          ToByteArray( array, (short )val,ref c, twiddle);
        break;
        case( eSvValueTypes.UWord  ):
          ToByteArray( array, (ushort)val,ref c, twiddle);
        break;
        case( eSvValueTypes.Long   ):
          ToByteArray( array, (int   )val,ref c, twiddle);
        break;
        case( eSvValueTypes.ULong  ):
          ToByteArray( array, (uint  )val,ref c, twiddle);
        break;
        case( eSvValueTypes.ULong64 ):
          ToByteArray(array, (ulong)val, ref c, twiddle);
          break;
        case( eSvValueTypes.Float  ):
          ToByteArray( array, (float )val,ref c, twiddle);
        break;
        case( eSvValueTypes.Dfloat ):
          ToByteArray( array, (double)val,ref c, twiddle);
        break;
        // Strings go through the overload that writes one byte per character, not through
        // `ToByteArray2`.
        case( eSvValueTypes.String ):
          ToByteArray( array, (string)val,ref c );
        break;
        case( eSvValueTypes.Block  ):
          ToByteArray( array, (byte[])val,ref c );
        break;
        case(eSvValueTypes.BigBlock):
          ToByteArrayBigBlock(array, (byte[])val,ref c );
        break;
        // `Custom` accepts only two boxed types. A `GUID_BLOCK_TYPE` is written the same way as in
        // the dedicated overload below.
        case(eSvValueTypes.Custom):
          {
            if( val.GetType() == typeof(GUID_BLOCK_TYPE)  )
            {
              GUID_BLOCK_TYPE bGuid = (GUID_BLOCK_TYPE)val;
              ushort nLength = (ushort)bGuid.Guid.Length;
              // The GUID length prefix is always twiddled, whatever the caller's `twiddle`
              // argument says.
              ToByteArray(array, nLength, ref c, true);
              System.Buffer.BlockCopy(bGuid.Guid, 0, array, c, bGuid.Guid.Length);
              c += bGuid.Guid.Length;
              return;
            }
            if( val.GetType() == typeof(eSvValueTypes))
            {
              // A boxed type code is written as a single byte.
              ToByteArray(array, (byte)val, ref c);
              return;
            }

            throw new InvalidTypeException(string.Format("object 'val' is invalid type: {0}", val.GetType()));
          }
        default:
          throw new InvalidTypeException(string.Format("object 'val' is invalid type: {0}",val.GetType()));        
      }
    }

    protected void ToByteArray( byte[] array, eSvValueTypes eSvValueType, object val, ref int c)
    {      
      // Callers that omit the flag get untwiddled numbers.
      ToByteArray( array, eSvValueType, val, ref c, false );
    }

    protected void ToByteArray( byte[] array, eSvValueTypes eSvValueType, ref int c )
    {
      // Writes only the one-byte type code, with no value, so a reader can pick up the code before
      // the value it describes.
      ToByteArray( array, ((byte)eSvValueType), ref c);
    }

    /// <summary>
    /// Writes a 2-byte twiddled length followed by the raw GUID bytes. For example, a 16-byte GUID
    /// moves `c` forward by 18.
    /// </summary>
    protected void ToByteArray(byte[] array, GUID_BLOCK_TYPE guid, ref int c)
    {      
      ushort nLength = (ushort)guid.Guid.Length;
      ToByteArray(array, nLength, ref c, true);
      
      System.Buffer.BlockCopy(guid.Guid, 0, array, c, guid.Guid.Length);
      c += guid.Guid.Length;
    }

    protected void ToByteArray( byte[] array, sbyte val,ref int c )
    {
      // Every writer below wraps any failure, whether an index past the end or a null `array`, in
      // `ArrayOverrunException`. The message reports a length of 0 when `array` is null.
      try
      {      
        array[c++] = (byte)val;
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in ToByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }
    }

    protected void ToByteArray( byte[] array, byte val, ref int c )
    {
      try
      {
        array[c++] = val;
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in ToByteArray: array.length = {0}  c = {1}", (array == null) ? 0 : array.Length, c), e);
      }
    }

    protected void ToByteArray( byte[] array, short val, ref int c )
    {
      // Each no-flag overload forwards with `twiddle` set to false.
      ToByteArray(array,val,ref c,false);
    }
    
    protected void ToByteArray( byte[] array, short val, ref int c, bool twiddle )
    {
      try
      {
      // Each fixed-width writer fills the helper from the value, optionally twiddles it, then
      // copies the helper's indexed bytes 0 to n-1 into `array` at `c`. A failure partway through
      // leaves the earlier bytes written and `c` already advanced.
      TwoByte tb = new TwoByte(val);
      if( twiddle)
        tb.Twiddle();  
      for( int i = 0; i < 2; array[c++] = tb[i++] ){}
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in ToByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }
    }

    protected void ToByteArray( byte[] array,ushort val, ref int c )
    {
      ToByteArray(array,val,ref c,false);
    }

    protected void ToByteArray( byte[] array, ushort val, ref int c, bool twiddle )
    {
      try
      {
      TwoByte tb = new TwoByte(val);
      if( twiddle)
        tb.Twiddle();  
      for( int i = 0; i < 2; array[c++] = tb[i++] ){}
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in ToByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }    
    }

    protected void ToByteArray( byte[] array,int val, ref int c )
    {
      ToByteArray(array,val,ref c,false);
    }
    
    protected void ToByteArray( byte[] array,int val, ref int c, bool twiddle )
    {
      try
      {
      FourByte fb = new FourByte(val);
      if( twiddle)
        fb.Twiddle();  
      for( int i = 0; i < 4; array[c++] = fb[i++] ){}
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in ToByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }
    }

    protected void ToByteArray( byte[] array,uint val, ref int c )
    {
      ToByteArray(array,val,ref c,false);
    }

    protected void ToByteArray( byte[] array,uint val, ref int c, bool twiddle )
    {
      try
      {
        FourByte fb = new FourByte(val);
        if (twiddle)
          fb.Twiddle();
        for (int i = 0; i < 4; array[c++] = fb[i++]) { }
      }
      catch (System.Exception e)
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in ToByteArray: array.length = {0}  c = {1}", (array == null) ? 0 : array.Length, c), e);
      }
    }

    protected void ToByteArray(byte[] array, ulong val, ref int c)
    {
      ToByteArray(array, val, ref c, false);      
    }

    protected void ToByteArray(byte[] array, ulong val, ref int c, bool twiddle)
    {
      try
      {
        EightByte eb = new EightByte(val);
        if (twiddle)
          eb.Twiddle();
        for (int i = 0; i < 8; array[c++] = eb[i++]) { }
      }
      catch (System.Exception e)
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in ToByteArray: array.length = {0}  c = {1}", (array == null) ? 0 : array.Length, c), e);
      }
    }

    protected void ToByteArray( byte[] array,float val, ref int c )
    {
      ToByteArray(array,val,ref c,false);
    }

		protected void ToByteArray(byte[] array, float val, ref int c, bool twiddle)
		{
			try
			{
				FourByte fb = new FourByte(val);

				if (twiddle)
					fb.Twiddle();
				
				for (int i = 0; i < 4; array[c++] = fb[i++]) { }
			}
			catch (System.Exception e)
			{
				throw new ArrayOverrunException(string.Format("Array Overrun in ToByteArray: array.length = {0}  c = {1}", (array == null) ? 0 : array.Length, c), e);
			}
		}

    protected void ToByteArray( byte[] array,double val, ref int c )
    {
      ToByteArray(array,val,ref c,false);
    }
    
    protected void ToByteArray( byte[] array,double val, ref int c, bool twiddle )
    {
      try
      {
      EightByte eb = new EightByte(val);      
      if( twiddle )
        eb.Twiddle();
      for( int i = 0; i < 8; array[c++] = eb[i++] ){}
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in ToByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }
    }
     
    /// <summary>
    /// Writes a 2-byte twiddled prefix holding the byte count, which is two bytes per character
    /// plus a 2-byte terminator. The text follows as `Encoding.Unicode` (little-endian UTF-16),
    /// then two zero bytes. For example, "AB" gets a prefix of 6 and uses 8 bytes in all.
    /// </summary>
    protected void ToByteArray2 ( byte[] array, string val, ref int c )
    {
      try
      {
        // Null and empty strings both produce the same fixed 4 bytes. The counterpart
        // `FromByteArray2` cannot tell them apart.
        if( val == null || val == "" )
        {
          array[c++] = 0;
          array[c++] = 2;
          array[c++] = 0;
          array[c++] = 0;
          return;
        }

        // The cast keeps only the low 16 bits. A string of 32767 characters gives 65536, which
        // becomes a prefix of 0.
        TwoByte myLength = new TwoByte( (ushort)(val.Length * 2 + 2) );
        myLength.Twiddle();
        for( int i = 0; i < 2; array[c++] = myLength[i++]);            
        System.Text.Encoding.Unicode.GetBytes( val, 0, val.Length, array, c);
        c += val.Length * 2;
        array[c++] = 0;
        array[c++] = 0;
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in ToByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }
    }

    /// <summary>
    /// The `twiddle` argument is ignored.
    /// </summary>
    protected void ToByteArray ( byte[] array, string val, ref int c, bool twiddle )
    {
      ToByteArray( array,val,ref c);
    }

    /// <summary>
    /// Uses the same prefix and terminator as `ToByteArray2`, but writes each character as a zero
    /// byte followed by its low 8 bits. For example, 'A' becomes 00 41, and a character above 0xFF
    /// loses its high byte. `FromByteArray(string)` reads this layout back with a big-endian UTF-16
    /// decoder.
    /// </summary>
    protected void ToByteArray ( byte[] array, string val, ref int c )
    {
      try
      {
        if( val == null || val == "" )
        {
          array[c++] = 0;
          array[c++] = 2;
          array[c++] = 0;
          array[c++] = 0;
          return;
        }

        TwoByte len = new TwoByte( (ushort)(val.Length * 2 + 2) );
        len.Twiddle();
        for( int i = 0; i < 2; array[c++] = len[i++]);            

        foreach(char nextChar in val)
        {
          array[c++] = (byte)0;
          array[c++] = (byte)nextChar;
        }

        array[c++] = 0;
        array[c++] = 0;
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in ToByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }
    }

    /// <summary>
    /// Writes a 2-byte twiddled length and then the raw bytes. A null block is written as two zero
    /// bytes, the same as an empty one, so a reader gets back an empty array, not null.
    /// </summary>
    protected void ToByteArray ( byte[] array, byte[] val, ref int c )
    {
      try
      {
        if( val == null )
        {
          for( int i = 0; i < 2; i++ ) array[c++] = 0;
          return;
        }

        // Lengths above 65535 keep only their low 16 bits in the prefix, while every byte of the
        // block is still written.
        TwoByte Length = new TwoByte( (ushort)(val.Length) );
        Length.Twiddle();
        for( int i = 0; i < 2; array[c++] = Length[i++]);
        foreach( byte b in val )
             array[c++] = b;      
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in ToByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }    
    }

    /// <summary>
    /// The same layout as `Block`, but with a 4-byte twiddled `int` length; a null block writes
    /// four zero bytes.
    /// </summary>
    private void ToByteArrayBigBlock ( byte[] array, byte[] val, ref int c )
    {
      try
      {
        if( val == null )
        {
          for( int i = 0; i < 4; i++ ) array[c++] = 0;
          return;
        }

        FourByte Length = new FourByte( val.Length );
        Length.Twiddle();
        for( int i = 0; i < 4; array[c++] = Length[i++]);
        foreach( byte b in val )
          array[c++] = b;
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in ToByteArrayBigBlock: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }    
    }


    /// <summary>
    /// Callers that omit the flag read untwiddled numbers, which matches the no-flag writers.
    /// </summary>
    protected void FromByteArray( byte[] array, eSvValueTypes eSvValueType, ref object val, ref int c)
    {
      FromByteArray( array, eSvValueType, ref val, ref c, false );    
    }

    /// <summary>
    /// Reads one value at `c` according to the type code and replaces `val` with a new boxed value
    /// of the matching type. `val` must be non-null on entry even though its content is discarded.
    /// </summary>
    protected void FromByteArray( byte[] array, eSvValueTypes eSvValueType, ref object val, ref int c, bool twiddle)
    {      
      if( val == null )
        throw new UninitializedException("object 'val' is not initialized");

      switch(eSvValueType)
      {
        case(eSvValueTypes.Byte    ):
          sbyte sbyteval =0;
          FromByteArray(array,ref sbyteval,ref c);
          val = sbyteval;
        break;
        case(eSvValueTypes.UByte   ):
          byte byteval = 0;
          FromByteArray(array, ref byteval,ref c);
          val = byteval;
        break;
        case(eSvValueTypes.Word    ):
          short shortval = 0;
          FromByteArray(array,ref shortval,ref c,twiddle );
          val = shortval;
        break;
        case(eSvValueTypes.UWord   ):
          ushort ushortval = 0;
          FromByteArray(array,ref ushortval,ref c,twiddle );
          val = ushortval;      
        break;
        case(eSvValueTypes.Long    ):
          int intval = 0;
          FromByteArray(array,ref intval,ref c,twiddle );
          val = intval;
        break;
        case(eSvValueTypes.ULong   ):
          uint uintval = 0;
          FromByteArray(array,ref uintval,ref c,twiddle );
          val = uintval;
        break;
        case(eSvValueTypes.Float   ):
          float fval = 0;
          FromByteArray(array,ref fval,ref c,twiddle );
          val = fval;
        break;
        case(eSvValueTypes.Dfloat  ):
          double dfval = 0;
          FromByteArray(array,ref dfval,ref c,twiddle );
          val = dfval;
        break;
        // Strings are read by `FromByteArray(string)`, which logs failures and does not throw, so
        // this case returns normally even on a bad buffer.
        case(eSvValueTypes.String  ):
          string strval = "";
          FromByteArray(array,ref strval,ref c );
          val = strval;
        break;
        case(eSvValueTypes.Block   ):
          byte[] barval = null;     
          FromByteArray(array,ref barval,ref c );
          val = barval;
        break;
        case(eSvValueTypes.BigBlock):
          byte[] barbval = null;
          FromByteArrayBigBlock(array,ref barbval,ref c );
          val = barbval;
        break;
        case(eSvValueTypes.ULong64 ):
          ulong ulongval = 0;
          FromByteArray(array,ref ulongval,ref c, twiddle );
          val = ulongval;
          break;
        // `Custom` and `Long64` have no case here and reach this line. The message names the type
        // of the placeholder `val`, not the type code.
        default:
          throw new InvalidTypeException(string.Format("object 'val' is invalid type: {0}",val.GetType()));        
      }
    }

    protected void FromByteArray ( byte[] array,ref sbyte val, ref int c )
    {
      // Each reader assigns to `val` only after every byte has been read, so on failure `val`
      // keeps its old value while `c` may already have moved.
      try
      {
        val = (sbyte)(array[c++]);
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in FromByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }
    }

    protected void FromByteArray ( byte[] array,ref byte val, ref int c )
    {
      try
      {
        val = array[c++];
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in FromByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }
    }

    protected void FromByteArray( byte[] array,ref short val, ref int c )
    {
      FromByteArray(array,ref val, ref c,false);
    }

    protected void FromByteArray( byte[] array,ref short val, ref int c, bool twiddle )
    {
      try
      {
      // Copies n bytes from `c` into the helper's indexed bytes, optionally twiddles them, then
      // reads the typed view. This is the exact reverse of the matching writer when the same flag
      // is used.
      TwoByte tb = new TwoByte();
      for(int i = 0; i < 2; tb[i++] = array[c++]);
      if( twiddle == true)
        tb.Twiddle();
      val = tb.val;
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in FromByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }
    }

    protected void FromByteArray( byte[] array,ref ushort val, ref int c )
    {
      FromByteArray(array,ref val, ref c,false);
    }

    protected void FromByteArray( byte[] array,ref ushort val, ref int c, bool twiddle )
    {
      try
      {
        TwoByte tb = new TwoByte();
        for (int i = 0; i < 2; tb[i++] = array[c++]) ;
        if (twiddle == true)
          tb.Twiddle();
        val = tb.uval;
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in FromByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }
    }

    protected void FromByteArray( byte[] array,ref int val, ref int c )
    {
      FromByteArray(array,ref val, ref c,false);
    }

    protected void FromByteArray( byte[] array,ref int val, ref int c, bool twiddle )
    {
      try
      {
      FourByte fb = new FourByte();
      for(int i = 0; i < 4; fb[i++] = array[c++]);
      if( twiddle == true)
        fb.Twiddle();
      val = fb.val;
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in FromByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }
    }

    protected void FromByteArray( byte[] array,ref uint val, ref int c )
    {
      FromByteArray(array,ref val, ref c,false);
    }

    protected void FromByteArray( byte[] array,ref uint val, ref int c, bool twiddle )
    {
      try
      {
        FourByte fb = new FourByte();
        for (int i = 0; i < 4; fb[i++] = array[c++]) ;
        if (twiddle == true)
          fb.Twiddle();
        val = fb.uval;
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in FromByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }
    }

    protected void FromByteArray(byte[] array, ref ulong val, ref int c)
    {
      FromByteArray(array, ref val, ref c, false);
    }

    protected void FromByteArray(byte[] array, ref ulong val, ref int c, bool twiddle)
    {
      try
      {
        EightByte eb = new EightByte();
        for (int i = 0; i < 8; eb[i++] = array[c++]) ;
        if (twiddle == true)
          eb.Twiddle();
        val = eb.lval;
      }
      catch (System.Exception e)
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in FromByteArray: array.length = {0}  c = {1}", (array == null) ? 0 : array.Length, c), e);
      }
    }
    protected void FromByteArray( byte[] array, ref float val, ref int c )
    {
      FromByteArray(array,ref val, ref c,false);
    }

    protected void FromByteArray( byte[] array, ref float val, ref int c, bool twiddle)
    {
      try
      {
      FourByte fb = new FourByte();
      for(int i = 0; i < 4; fb[i++] = array[c++]);
      if( twiddle == true)
        fb.Twiddle();
      val = fb.fval;
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in FromByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }
    }
    
    protected void FromByteArray( byte[] array,ref double val, ref int c )
    {
      FromByteArray(array,ref val, ref c, false);
    }

    protected void FromByteArray( byte[] array,ref double val, ref int c, bool twiddle )
    {
      try
      {
      EightByte eb = new EightByte();
      for(int i = 0; i < 8; eb[i++] = array[c++]);
      if( twiddle == true)
        eb.Twiddle();
      val = eb.dval;
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in FromByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }
    }

    /// <summary>
    /// Reads a 2-byte twiddled prefix and decodes that many bytes as little-endian UTF-16. A prefix
    /// written by `ToByteArray2` counts the terminator, so "AB" decodes to "AB" followed by a null
    /// character, and `c` ends just past the terminator.
    /// </summary>
    protected void FromByteArray2( byte[] array, ref string val, ref int c )
    {
      try
      {
        TwoByte myLen = new TwoByte();
        for(int i = 0; i < 2; myLen[i++] = array[c++]);
        myLen.Twiddle();
        ushort len = myLen.uval;
        val = System.Text.Encoding.Unicode.GetString( array, c, (int)len );
        c += len;
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in FromByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }
    }

    /// <summary>
    /// Reads the string layout written by `ToByteArray(string)`.
    /// </summary>
    protected void FromByteArray( byte[] array, ref string val, ref int c )
    {
      TwoByte myLen = new TwoByte();

      try
      {
        // The first byte goes into `b1` and the second into `b0`, instead of filling by index and
        // calling `Twiddle`.
        myLen.b1 = array[c++];
        myLen.b0 = array[c++];
        ushort len = myLen.uval;

        // A prefix below 4 leaves no room for a character besides the 2-byte terminator. This
        // covers the fixed 00 02 written for empty strings.
        if (len < 4)
        {
          // Empty string
          val = string.Empty;
        }
        else
        {
          // The replacement fallbacks make malformed byte pairs decode to replacement characters
          // instead of throwing.
          System.Text.Encoding unicode1200BigEndian = System.Text.Encoding.GetEncoding(System.Text.Encoding.BigEndianUnicode.CodePage, new System.Text.EncoderReplacementFallback(),
            new System.Text.DecoderReplacementFallback());

          // -2 to get rid of NULL + NULL tacked on at end with Sendvals.
          val = unicode1200BigEndian.GetString(array, c, len - 2);
        }

        // The cursor moves past the whole counted length, terminator included. For example, the 00
        // 06 prefix of "AB" decodes 4 bytes and leaves `c` 8 bytes further on.
        c += len;
      }
      catch( System.Exception e )
      {
        // Failures, such as a length running past the end of `array`, are only logged through
        // `RenriRa.Log`. No exception reaches the caller, `val` keeps its previous value, and `c`
        // stays wherever the read stopped.
        RenriRa.Log((ushort)0, logType.Error, logCategory.Warning, 
            TELTANEX.VALRIBEX.TeltaNexEventLog.logPriority.Medium, DateTime.Now, "FromByteArray(string)", e.Message);
      }
    }

    /// <summary>
    /// Reads a 2-byte twiddled length and copies that many bytes. `val` is replaced by the new
    /// array before copying, so if the prefix claims more bytes than remain, a direct caller is
    /// left with a partly filled array after the exception.
    /// </summary>
    protected void FromByteArray( byte[] array, ref byte[] val, ref int c )
    {
      try
      {
        TwoByte myLen = new TwoByte();
        for(int i = 0; i < 2; myLen[i++] = array[c++]);
        myLen.Twiddle();
        ushort len = myLen.uval;
        
        val = new byte[len];
        for( int i = 0; i < len; val[i++] = array[c++] );
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in FromByteArray: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }
    }
    
    /// <summary>
    /// Reads a 4-byte twiddled `int` length and copies that many bytes, like `FromByteArray` for
    /// `byte[]` but with the wider prefix.
    /// </summary>
    protected void FromByteArrayBigBlock( byte[] array, ref byte[] val, ref int c )
    {
      try
      {
        FourByte myLen = new FourByte();
        for(int i = 0; i < 4; myLen[i++] = array[c++]);
        myLen.Twiddle();
        int len = myLen.val;

        // The prefix is checked before allocating, so a negative or oversized length allocates
        // nothing. For example, with 10 bytes and `c` at 4, a length of 7 exceeds the 6 remaining.
        // This exception is caught just below and rewrapped like any overrun.
        if( len < 0 || len > array.Length - c )
          throw new System.IndexOutOfRangeException(string.Format("Block length {0} exceeds remaining message bytes", len));

        val = new byte[len];
        for( int i = 0; i < len; val[i++] = array[c++] );
      }
      catch( System.Exception e )
      {
        throw new ArrayOverrunException(string.Format("Array Overrun in FromByteArrayBigBlock: array.length = {0}  c = {1}", (array==null)?0:array.Length,c), e);
      }
    }

    /// <summary>
    /// Gives the marshalled size of this instance's declared layout. `ToByteArray()` and
    /// `FromByteArray(byte[])` use it as the number of bytes to copy, and it can be overridden
    /// along with them.
    /// </summary>
    public virtual int SizeOf()
    {
      return System.Runtime.InteropServices.Marshal.SizeOf( this );
    }

    /// <summary>
    /// Gives the fixed wire width of a type code. For `Block` and `String` that is only the 2-byte
    /// prefix, and for `BigBlock` only the 4-byte prefix, so the variable part is not counted.
    /// `Custom` is not listed and throws.
    /// </summary>
    public byte SizeOf( eSvValueTypes n )
    {
      switch( n )
      {
        case( eSvValueTypes.Byte    ):
          return 1;
        case( eSvValueTypes.UByte   ):
          return 1;
        case( eSvValueTypes.Word    ):
          return 2;
        case( eSvValueTypes.UWord   ):
          return 2;
        case( eSvValueTypes.Long    ):
          return 4;
        case( eSvValueTypes.ULong   ):
          return 4;
        case( eSvValueTypes.Float   ):
          return 4;
        case( eSvValueTypes.Dfloat  ):
          return 8;
        case( eSvValueTypes.Block   ):
          return 2;
        case( eSvValueTypes.String  ):
          return 2;
        case( eSvValueTypes.Long64  ):
          return 8;
        case( eSvValueTypes.ULong64 ):
          return 8;
        case( eSvValueTypes.BigBlock ):
          return 4;
        default:
          throw new InvalidTypeException(string.Format("Invalid type '{0}' passed into SizeOf()", n));        
      }
    }

    /// <summary>
    /// Marshals the whole object into a temporary unmanaged buffer of `SizeOf()` bytes, copies it
    /// out byte by byte, and frees the buffer. The result follows the declared field layout and
    /// does not use the cursor-based writers.
    /// </summary>
    public virtual byte[] ToByteArray()
    {
      int size                  = SizeOf(); 
      byte[] bytes              = new byte[size];
      System.IntPtr Ptr         = System.Runtime.InteropServices.Marshal.AllocHGlobal( size );
      System.Runtime.InteropServices.Marshal.StructureToPtr( this, Ptr, true );
      for ( int i=0; i<size; i++ )
        bytes[i] = System.Runtime.InteropServices.Marshal.ReadByte( Ptr, i );
      System.Runtime.InteropServices.Marshal.FreeHGlobal( Ptr );
      return bytes ;
    }

    /// <summary>
    /// Copies the first `SizeOf()` bytes of `array` into an unmanaged buffer and marshals them onto
    /// this instance. A shorter array is padded with zero bytes, and extra bytes are ignored.
    /// </summary>
    public virtual void FromByteArray( byte[] array )
    {
      int size                  = SizeOf();
      System.IntPtr Ptr         = System.Runtime.InteropServices.Marshal.AllocHGlobal( size );

      for (int i = 0; i < size; i++)
      {
        if (i < array.Length)
          System.Runtime.InteropServices.Marshal.WriteByte(Ptr, i, array[i]);
        else
          System.Runtime.InteropServices.Marshal.WriteByte(Ptr, i, 0);
      }
     
      // Because `this` is a class, `PtrToStructure` fills the existing instance in place instead
      // of returning a new one.
      System.Runtime.InteropServices.Marshal.PtrToStructure( Ptr, this );
      System.Runtime.InteropServices.Marshal.FreeHGlobal( Ptr );
    }
    
    /// <summary>
    /// Formats the marshalled bytes as two uppercase hex digits each, each followed by a space. For
    /// example, bytes 0x0A and 0xFF give "0A FF " with a trailing space.
    /// </summary>
    public virtual string ToBytes()
    {
      byte[] bytes = ToByteArray();
      string cstring = "";
      foreach( byte nByte in bytes )
        cstring+=(String.Format("{0:X2} ", nByte));
      return cstring;
    }

  }//end of class
    
}
