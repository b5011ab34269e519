/*
 * Plays a byte array through the Windows waveOut API as 44.1 kHz 16-bit stereo, with an optional
 * intro followed by an endlessly repeating loop. WavPlay only parks the data as pending.
 * ProcNewWavdata then opens the device and pins the data, and WriteWavPart queues up to three
 * buffers. Each finished buffer comes back through the owning window's MM_WOM_DONE message into
 * MmWomDone, which resubmits loop halves until a stop. Once every queued header has returned, it
 * closes the device and starts any pending data. The fields are shared without locking, and the
 * callers shown invoke every method from the form's message loop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace FDCBGMplay
{
  public class CDevWave
  {
    // devWaveInfo
    // bool isOk
    //   フォーマットが使えて2ch(stereo)の時 true
    // int devId
    //   -1 : WAVE_MAPPER
    // string name
    //   デバイスの名前
    private int indexDev;

    /// <summary>
    /// Handle of the open device. It is IntPtr.Zero whenever no device is open, which SetVolume and
    /// DevClose test.
    /// </summary>
    private IntPtr hwo=IntPtr.Zero;
    // 念のため
    private IntPtr handleWin;

    // デバイスに現在渡しているデータのハンドルアドレス
    private GCHandle gch_wd_playing;

    // 次のデバイスに渡すハンドルアドレスを控えておく場所
    private GCHandle gch_wd_before_play;

    /// <summary>
    /// Byte length of the intro piece, including the 0x18-byte lead-in that WriteWavPart skips; 0
    /// means there is no intro.
    /// </summary>
    private long size_intro;
    /// <summary>
    /// Byte length of the loop piece, including its 0x18-byte lead-in; 0 means there is no loop.
    /// </summary>
    private long size_loop;

    // 強制停止
    private bool flgStop;

    // 参照カウンタ
    private Queue<GCHandle> q_gch_wh_playing=new Queue<GCHandle>();

    // 初期ボリューム : デバイスが終了する前に元に戻す
    private UInt32 volumeOrg;

    // ユーザー設定ボリューム
    private UInt32 volumeUser;

    /// <summary>
    /// Managed mirror of the native buffer header. The driver reads lpData and dwBufferLength, and
    /// dwUser carries the part number (1 to 3) back to MmWomDone.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
    public struct WAVEHDR
    {
      public IntPtr lpData;
      public uint dwBufferLength;
      public uint dwBytesRecorded;
      public IntPtr dwUser;
      public uint dwFlags;
      public uint dwLoops;
      private IntPtr lpNext;
      public UIntPtr reserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
    public struct WAVEFORMAT
    {
      public UInt16 wFormatTag;
      public UInt16 nChannels;
      public UInt32 nSamplesPerSec;
      public UInt32 nAvgBytesPerSec;
      public UInt16 nBlockAlign;
    }

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
    public struct WAVEFORMATEX
    {
      public UInt16 wFormatTag;
      public UInt16 nChannels;
      public UInt32 nSamplesPerSec;
      public UInt32 nAvgBytesPerSec;
      public UInt16 nBlockAlign;
      public UInt16 wBitsPerSample;
      public UInt16 cbSize;
    }

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
    public struct WAVEOUTCAPS
    {
      public UInt16 wMid;
      public UInt16 wPid;
      public UInt32 vDriverVersion;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst=32)]
      public string szPname;
      public UInt32 dwFormats;
      public UInt16 wChannels;
      public UInt16 wReserved1;
      public UInt32 dwSupport;
    }

    [DllImport("winmm.dll", CharSet=CharSet.Auto, SetLastError=true)]
    public static extern UInt32 waveOutGetNumDevs();

    [DllImport("winmm.dll", CharSet=CharSet.Auto, SetLastError=true)]
    public static extern UInt32 waveOutGetDevCaps
    (
      IntPtr hwo,
      out WAVEOUTCAPS pwoc,
      uint cbwoc
    );

    [DllImport("winmm.dll", CharSet=CharSet.Auto, SetLastError=true)]
    public static extern UInt32 waveOutGetVolume
    (
      IntPtr hwo,
      out UInt32 dwVolume
    );

    [DllImport("winmm.dll", CharSet=CharSet.Auto, SetLastError=true)]
    public static extern UInt32 waveOutSetVolume
    (
      IntPtr hwo,
      UInt32 dwVolume
    );

    [DllImport("winmm.dll", CharSet=CharSet.Auto, SetLastError=true)]
    public static extern UInt32 waveOutGetErrorText
    (
      uint mmrError,
      StringBuilder pszText,
      uint cchText
    );

    [DllImport("winmm.dll", CharSet=CharSet.Auto, SetLastError=true)]
    public static extern UInt32 waveOutOpen
    (
      ref IntPtr hwo,
      UInt32 uDeviceID,
      ref WAVEFORMATEX pwfx,
      IntPtr dwCallback,
      IntPtr dwInstance,
      UInt32 fdwOpen
    );

    [DllImport("winmm.dll", CharSet=CharSet.Auto, SetLastError=true)]
    public static extern UInt32 waveOutClose
    (
      IntPtr hwo
    );

    [DllImport("winmm.dll", CharSet=CharSet.Auto, SetLastError=true)]
    public static extern UInt32 waveOutPrepareHeader
    (
      IntPtr hwo,
      ref WAVEHDR pwh,
      int cbwh
    );

    [DllImport("winmm.dll", CharSet=CharSet.Auto, SetLastError=true)]
    public static extern UInt32 waveOutUnprepareHeader
    (
      IntPtr hwo,
      ref WAVEHDR pwh,
      uint cbwh
    );

    [DllImport("winmm.dll", CharSet=CharSet.Auto, SetLastError=true)]
    public static extern UInt32 waveOutWrite
    (
      IntPtr hwo,
      ref WAVEHDR pwh,
      uint cbwh
    );

    [DllImport("winmm.dll", CharSet=CharSet.Auto, SetLastError=true)]
    public static extern UInt32 waveOutPause
    (
      IntPtr hwo
    );

    [DllImport("winmm.dll", CharSet=CharSet.Auto, SetLastError=true)]
    public static extern UInt32 waveOutRestart
    (
      IntPtr hwo
    );

    [DllImport("winmm.dll", CharSet=CharSet.Auto, SetLastError=true)]
    public static extern UInt32 waveOutReset
    (
      IntPtr hwo
    );

    [DllImport("winmm.dll", CharSet=CharSet.Auto, SetLastError=true)]
    public static extern UInt32 waveOutSetPlaybackRate
    (
      IntPtr hwo,
      uint dwRate
    );

    [DllImport("kernel32.dll")]
    private static extern bool SetProcessWorkingSetSize
    (
      IntPtr hProcess,
      IntPtr dwMinimumWorkingSetSize,
      IntPtr dwMaximumWorkingSetSize
    );

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    // ---------------------------------

    private List<devWaveInfo> devList=new List<devWaveInfo>();

    public CDevWave
    (
    )
    {
      int numWaveDev=(int)waveOutGetNumDevs();
      WAVEOUTCAPS wout=new WAVEOUTCAPS();

      // +(WAVE_MAPPER) + numWaveDev
      for(int i=-1; i<numWaveDev; i++)
      {
        // Index -1 queries the mapper too, so devList entry 0 is the mapper and entry k is device
        // k-1. Devices whose query fails are left out, which shifts every later entry.
        uint ret=waveOutGetDevCaps((IntPtr)i,
                                   out wout,
                                   (uint)Marshal.SizeOf(wout));
        if(ret==0)
        {
          // A device counts as usable only when capability bit 0x800 is set in dwFormats and it
          // has at least two channels. Unusable devices are still listed.
          bool isOK=(wout.dwFormats & 0x800)==0x800 &&
                    wout.wChannels>=2;

          devWaveInfo dwi;
          dwi.isOk=isOK;
          dwi.devId=i;
          dwi.name=wout.szPname;
          devList.Add(dwi);
        }
      }
    }

    public List<devWaveInfo> GetDevList
    (
    )
    {
      return(devList);
    }

    private bool DevOpen
    (
      int index,
      IntPtr handleWin
    )
    {
      // Fixed PCM format. The byte rate 176400 is 44100 samples times the 4-byte block of two
      // 16-bit channels, and Form1 uses the same figure to show track lengths.
      WAVEFORMATEX wfe;
      wfe.wFormatTag=1; // WAVE_FORMAT_PCM;
      wfe.nChannels=2;
      wfe.nSamplesPerSec=44100;
      wfe.nAvgBytesPerSec=176400;
      wfe.nBlockAlign=4;
      wfe.wBitsPerSample=16;
      wfe.cbSize=0;

      // A devId of -1 becomes 0xFFFFFFFF when cast, which is the mapper's id. The window handle is
      // given as the callback, so completed buffers come back as messages to that window.
      UInt32 ret=waveOutOpen(ref hwo,
                             (uint)devList[index].devId,
                             ref wfe,
                             handleWin,
                             IntPtr.Zero,
                             0x00010000);
      if(ret==0)
      {
        // The volume found at open is kept in volumeOrg so DevClose can restore it; the user's
        // level is then applied.
        ret=waveOutGetVolume(hwo, out volumeOrg);
        waveOutSetVolume(hwo, volumeUser);
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// Resets the device so any buffers still queued are returned, restores the saved volume,
    /// closes the device and clears the field. The parameter may be the message's device handle
    /// rather than the field, but the field is cleared either way.
    /// </summary>
    private void DevClose
    (
      IntPtr hwo
    )
    {
      if(hwo!=IntPtr.Zero)
      {
        waveOutReset(hwo);
        waveOutSetVolume(hwo, volumeOrg);
        waveOutClose(hwo);
        this.hwo=IntPtr.Zero;
      }
      try
      {
        // Passing -1 for both sizes asks Windows to trim the process working set after playback;
        // any failure is ignored.
        SetProcessWorkingSetSize(GetCurrentProcess(),
                                 new IntPtr(-1),
                                 new IntPtr(-1));
      }
      catch
      {
      }
    }

    /// <summary>
    /// Only records the request, pinning the data as pending. Playback starts at once only if no
    /// buffers from an earlier track are still out; otherwise MmWomDone starts it when the last one
    /// returns.
    /// </summary>
    public void WavPlay
    (
      int indexDev,
      IntPtr handleWin,
      byte[] wavdata,
      long size_intro,
      long size_loop
    )
    {
      this.indexDev=indexDev;
      this.handleWin=handleWin;
      this.size_intro=size_intro;
      this.size_loop=size_loop;

      gch_wd_before_play=GCHandle.Alloc(wavdata, GCHandleType.Pinned);
      ProcNewWavdata();
    }

    /// <summary>
    /// Sets the stop flag so MmWomDone does not resubmit, makes the device return its buffers and
    /// drops any pending track not yet started. The device itself is closed later, in MmWomDone,
    /// when the last buffer comes back.
    /// </summary>
    public void WavStop()
    {
      flgStop=true;
      waveOutReset(hwo);
      if(gch_wd_before_play.IsAllocated)
        gch_wd_before_play.Free();
    }

    private void ProcNewWavdata
    (
    )
    {
      // Waits while the device still owns headers; the MmWomDone call that empties the queue calls
      // this again.
      if(q_gch_wh_playing.Count>0)
        return;
      if(!gch_wd_before_play.IsAllocated)
        return;

      // The pending pin is exchanged for a playing pin on the same array, so gch_wd_before_play is
      // empty from here on.
      byte[] wavdata=(byte[])gch_wd_before_play.Target;
      gch_wd_before_play.Free();

      // Cleared before the open so the new track's buffers are resubmitted.
      flgStop=false;

      // If the device cannot be opened, the data is not pinned again and nothing plays.
      if(!DevOpen(indexDev, handleWin))
      {
        return;
      }

      gch_wd_playing=GCHandle.Alloc(wavdata, GCHandleType.Pinned);

      WriteWavPart(0);
    }

    /// <summary>
    /// Handles one returned buffer. Headers are dequeued in submission order. After the header is
    /// unprepared, its dwUser part number decides what to resubmit, so while not stopped parts 2
    /// and 3 keep cycling and the queue never empties. Only after a stop, once the queue drains, is
    /// the track's data unpinned, the device closed and any pending track started.
    /// </summary>
    public void MmWomDone
    (
      IntPtr hOutputDev,
      IntPtr lpwvhdr
    )
    {
      GCHandle tmp_gch=q_gch_wh_playing.Dequeue();
      if(!tmp_gch.IsAllocated)
        return;

      WAVEHDR[] wh=(WAVEHDR[])tmp_gch.Target;

      waveOutUnprepareHeader(hOutputDev,
                             ref wh[0],
                             (uint)Marshal.SizeOf(typeof(WAVEHDR)));

      int id_part=(int)wh[0].dwUser;

      if(tmp_gch.IsAllocated)
        tmp_gch.Free();

      if(!flgStop)
        WriteWavPart(id_part);

      if(q_gch_wh_playing.Count>0)
        return;

      if(gch_wd_playing.IsAllocated)
        gch_wd_playing.Free();

      DevClose(hOutputDev);
      ProcNewWavdata();
    }

    /// <summary>
    /// Submits pieces of the pinned data, each past a 0x18-byte skip. An id of 0 submits all three
    /// parts, 1 (the intro finished) submits nothing, and 2 or 3 resubmit that loop half. Example:
    /// size_intro=1000 and size_loop=2030 give size_loop_1=(2030-24)/2=1003, trimmed to 1000. Part
    /// 1 covers bytes 24..999, part 2 starts at 1024 for 1000 bytes, and part 3 starts at 2024 for
    /// 1006 bytes, ending at 3030.
    /// </summary>
    private void WriteWavPart
    (
      int id
    )
    {
      int i;
      int stt;
      int end;
      if(id>1)
      {
        stt=id;
        end=id;
      }
      else if(id==1)
      {
        return;
      }
      else
      {
        stt=1;
        end=3;
      }

      // Half of the loop's playable bytes, then rounded down to a multiple of 4 by clearing the
      // low two bits, so part boundaries fall on whole 4-byte stereo frames.
      long size_loop_1=(size_loop-0x18)/2;

      // アライメント調整
      size_loop_1-=size_loop_1&3;

      for(i=stt; i<=end; i++)
      {
        // Parts belonging to an empty intro or loop are skipped, so a loop-only track submits only
        // parts 2 and 3.
        if(i==1 && size_intro==0)
          continue;
        if(i>1 && size_loop==0)
          continue;

        long diff;
        long size;
        switch(i)
        {
        case 1:
          diff=0x18;
          size=size_intro-0x18;
          break;
        case 2:
          diff=size_intro+0x18;
          size=size_loop_1;
          break;
        default:
          diff=size_intro+0x18+size_loop_1;
          size=size_loop-0x18-size_loop_1;
          break;
        }

        // 以下参照カウンタ用
        WAVEHDR[] wavhdr=new WAVEHDR[1];
        // Each header lives in its own one-element array pinned here, because the driver keeps its
        // address until the buffer is returned. The queued handle is what MmWomDone later frees.
        IntPtr ip_wd=gch_wd_playing.AddrOfPinnedObject();
        GCHandle gch_wh_playing_temp=GCHandle.Alloc(wavhdr, GCHandleType.Pinned);

        IntPtr ip_wd_part=new IntPtr(ip_wd.ToInt64()+diff);
        wavhdr[0].dwBufferLength=(uint)size;
        wavhdr[0].lpData=ip_wd_part;
        wavhdr[0].dwFlags=0;
        wavhdr[0].dwUser=(IntPtr)i;
        wavhdr[0].dwLoops=0;

        // Enqueued before the write, so the queue already counts this buffer when its message
        // arrives.
        q_gch_wh_playing.Enqueue(gch_wh_playing_temp);

        waveOutPrepareHeader(hwo,
                             ref wavhdr[0],
                             Marshal.SizeOf(typeof(WAVEHDR)));
        waveOutWrite(hwo,
                     ref wavhdr[0],
                     (uint)Marshal.SizeOf(typeof(WAVEHDR)));
      }
    }

    /// <summary>
    /// Stores the level for the next DevOpen and applies it at once if a device is open.
    /// </summary>
    public void SetVolume
    (
      UInt32 volume
    )
    {
      volumeUser=volume;
      if(hwo!=IntPtr.Zero)
      {
        waveOutSetVolume(hwo, volume);
      }
    }

  }

  /// <summary>
  /// One waveOut device as listed by CDevWave. A devId of -1 is the mapper, and isOk holds the
  /// constructor's capability check.
  /// </summary>
  public struct devWaveInfo
  {
    public bool isOk;
    public int devId;
    public string name;
  }
}
