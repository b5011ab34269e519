/*
 * Window that lists the tracks in a packed data file and plays the selected one through CDevWave.
 * ReadHeader parses the file's table of parts, and MakeMusicData groups those parts by name into
 * tracks made of an intro and a loop. Selecting a list row calls Play, which reads that track's
 * bytes into one array and hands them to CDevWave. WndProc forwards waveOut completion messages
 * back to CDevWave, and the slider sets the volume. i_loadedMusic records which track wavdata
 * holds, so replaying that track skips the file read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace FDCBGMplay
{
  public partial class Form1: System.Windows.Forms.Form
  {
    /// <summary>
    /// One part of the file: its name, its absolute byte offset once ReadHeader adjusts it, and its
    /// length up to the next part or the end of the file.
    /// </summary>
    struct t_inf_raw
    {
      public string     name;
      public long       offset;
      public long       length;
    };
    /// <summary>
    /// A playable track, given as indexes into inf_raw; -1 means that piece is absent.
    /// </summary>
    struct t_inf_music
    {
      public int        intro;      // t_inf_raw
      public int        loop;
    };
    /// <summary>
    /// Index of the track whose bytes are in wavdata, or -1 when none is loaded.
    /// </summary>
    int i_loadedMusic=-1;
    /// <summary>
    /// Byte lengths of the intro and loop pieces as stored in wavdata, each including the 0x18
    /// bytes that CDevWave skips.
    /// </summary>
    struct t_wavsize
    {
      public long       intro;
      public long       loop;
    }

    string g_filename;
    CDevWave dw;
    bool isPlaying;

    t_inf_raw[] inf_raw;
    t_inf_music[] inf_music;
    byte[] wavdata;
    t_wavsize wavsize;

    public Form1()
    {
      InitializeComponent();
      trackBar1.Width=28;
    }

    private void Form1_Load
    (
      object sender,
      EventArgs e
    )
    {
      int i;
      List<devWaveInfo> lstDev;

      dw=new CDevWave();
      lstDev=dw.GetDevList();
      // Combo box indices match devList indices, and Play passes them as the device index.
      // Unusable devices get an "x " prefix but stay selectable.
      for(i=0; i<lstDev.Count; i++)
        comboBox1.Items.Add((lstDev[i].isOk ? "": "x ")+lstDev[i].devId+" : "+lstDev[i].name);

      if(lstDev.Count>0)
        comboBox1.SelectedIndex=0;

      // The file comes from the first command-line argument, or a fixed default path if there is
      // none.
      GetFilenameInit();
      ReadHeader();
    }

    private void Form1_FormClosing
    (
      object sender,
      FormClosingEventArgs e
    )
    {
      DialogResult ret;

      // Playback stops and the data is dropped before the question is asked, so cancelling leaves
      // the form open but silent.
      Stop();
      UnloadWav();
      ret=MessageBox.Show("Exit?",
                          "Exit?",
                          MessageBoxButtons.OKCancel,
                          MessageBoxIcon.Question);
      if(ret==DialogResult.Cancel)
        e.Cancel=true;
    }

    private void Form1_FormClosed
    (
      object sender,
      FormClosedEventArgs e
    )
    {
    }

    private void Form1_DragEnter
    (
      object sender,
      DragEventArgs e
    )
    {
      if(e.Data.GetDataPresent(DataFormats.FileDrop))
        e.Effect=DragDropEffects.Copy;
    }

    private void Form1_DragDrop
    (
      object sender,
      DragEventArgs e
    )
    {
      String[] fileName=(String[])e.Data.GetData(DataFormats.FileDrop);
      // Only the first dropped file is used.
      g_filename=fileName[0];

      ReadHeader();
    }

    private void GetFilenameInit
    (
    )
    {
      String[] args=System.Environment.GetCommandLineArgs();

      if(args.Length>1)
      {
        g_filename=args[1];
        return;
      }
      g_filename=@"C:\Leaf\愛佳でいくの！！\FDCGR\bgm.dat";
    }

    /// <summary>
    /// Stops playback, parses the part table of g_filename and refills the list. Each count and
    /// offset is read as a big-endian Int32. A part entry holds its char count, that many UTF-16
    /// chars of name, and an offset relative to the data area. Any read error, a NUL in a name, or
    /// a part under 0x18 bytes marks the whole file as bad and leaves an empty table.
    /// </summary>
    private void ReadHeader
    (
    )
    {
      Stop();
      UnloadWav();

      int i;
      if(File.Exists(g_filename)==false)
      {
        MessageBox.Show("file \""+g_filename+"\" is not exist.",
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
        inf_raw=new t_inf_raw[0];
      }
      else
      {
        try
        {
          using(FileStream fr=File.OpenRead(g_filename))
          {
            long pos=fr.Position;
            using(BinaryReader br=new BinaryReader(fr, Encoding.Unicode))
            {
              int raw_num=System.Net.IPAddress.NetworkToHostOrder(br.ReadInt32());

              inf_raw=new t_inf_raw[raw_num];
              for(i=0; i<raw_num; i++)
              {
                int length=System.Net.IPAddress.NetworkToHostOrder(br.ReadInt32());
                inf_raw[i].name=new string(br.ReadChars(length));
                inf_raw[i].offset=System.Net.IPAddress.NetworkToHostOrder(br.ReadInt32());
                if(inf_raw[i].name.Contains("\0"))
                  throw new Exception();
              }

              // The data area begins at the next 4-byte boundary after the table; for example,
              // position 37 becomes 40.
              pos=fr.Position;
              // 要するにアライン調整(4byte境界)
              if((pos&3)!=0)
                pos=pos+4-(pos&3);

              // Each length is the gap to the next part's offset, so descending offsets give a
              // negative length that the check below rejects. The last part runs to the end of the
              // file. A count of zero fails at the last-part step and is reported as a bad file.
              for(i=0; i<raw_num-1; i++)
              {
                inf_raw[i].length=inf_raw[i+1].offset-inf_raw[i].offset;
                inf_raw[i].offset+=pos;
              }
              inf_raw[raw_num-1].offset+=pos;
              inf_raw[raw_num-1].length=fr.Length-inf_raw[raw_num-1].offset;

              for(i=0; i<raw_num; i++)
              {
                if(inf_raw[i].length<0x18)
                  throw new Exception();
              }
            }
          }
        }
        catch
        {
          MessageBox.Show("\""+g_filename+"\" is a bad file.",
                          "Error",
                          MessageBoxButtons.OK,
                          MessageBoxIcon.Error);
          inf_raw=new t_inf_raw[0];
        }
      }

      MakeMusicData();

      listView1.BeginUpdate();
      listView1.Items.Clear();

      for(i=0; i<inf_music.Length; i++)
      {
        string filename;
        ListViewItem lvi=new ListViewItem();
        int index;
        long size_music;

        index=inf_music[i].intro;
        if(index<0)
        {
          filename="";
          size_music=0;
        }
        else
        {
          filename=inf_raw[index].name;
          // Playable bytes exclude the 24-byte lead-in. The sum divided by 176400, the byte rate
          // CDevWave opens with, gives whole seconds; for example, 17640000 bytes shows as 01:40.
          size_music=inf_raw[index].length-24;
        }
        lvi.Text=filename;

        index=inf_music[i].loop;
        if(index<0)
        {
          filename="";
          size_music+=0;
        }
        else
        {
          filename=inf_raw[index].name;
          size_music+=inf_raw[index].length-24;
        }

        lvi.SubItems.Add(filename);
        size_music/=176400;
        lvi.SubItems.Add(string.Format("{0:D2}:{1:D2}", size_music/60, size_music%60));

        listView1.Items.Add(lvi);
      }

      listView1.EndUpdate();
    }

    /// <summary>
    /// Groups parts into tracks by name. The character before the last '.' is cut out, so "a_0.wav"
    /// and "a_1.wav" both become "a_.wav". Two adjacent parts with the same cut name form an
    /// intro-and-loop pair. A lone part whose cut character is '0' is intro-only, and any other
    /// lone part is loop-only.
    /// </summary>
    private void MakeMusicData
    (
    )
    {
      int i;
      string[] rawname=new string[inf_raw.Length+1];
      char[] c_intro_loop=new char[inf_raw.Length+1];

      // 素材名を作る
      for(i=0; i<inf_raw.Length; i++)
      {
        string tmp_name=inf_raw[i].name;
        int pos=tmp_name.LastIndexOf('.');

        // 取得した素材名を別名にコピー
        // ○○_*.wav の*以外を取り出す
        rawname[i]=tmp_name.Substring(0, pos-1)+tmp_name.Substring(pos, tmp_name.Length-pos);

        // *を取得
        c_intro_loop[i]=tmp_name[pos-1];
      }
      // Sentinel that lets rawname[i+1] exist for the last part; it is only ever compared and
      // never becomes a track.
      rawname[inf_raw.Length]="notsamewithlast";
      c_intro_loop[inf_raw.Length]=Char.MinValue;

      // ○○_0 (入りのみ、intro)
      // それ以外の単独素材は流しのみ(loop)
      // 同名が並んでいれば入りと流しの組

      // 音楽の数を調べて
      int numMusic=inf_raw.Length;
      // Each adjacent equal pair merges two parts into one track, so the count drops by one per
      // pair.
      for(i=0; i<inf_raw.Length; i++)
      {
        if(rawname[i]==rawname[i+1])
          numMusic--;
      }
      int numM=0;
      inf_music=new t_inf_music[numMusic];

      // 音楽ファイルをまとめちゃう
      for(i=0; i<inf_raw.Length; i++)
      {
        if(rawname[i]==rawname[i+1])
        {
          inf_music[numM].intro=i;
          inf_music[numM].loop=i+1;
          numM++;
          i++;
        }
        else if(c_intro_loop[i]=='0')
        {
          inf_music[numM].intro=i;
          inf_music[numM].loop=-1;
          numM++;
        }
        else
        {
          inf_music[numM].intro=-1;
          inf_music[numM].loop=i;
          numM++;
        }
      }
    }

    private void comboBox1_SelectedIndexChanged
    (
      object sender,
      EventArgs e
    )
    {
    }

    private void listView1_SelectedIndexChanged
    (
      object sender,
      EventArgs e
    )
    {
      if(listView1.SelectedIndices.Count>0)
        Play(listView1.SelectedIndices[0]);
    }

    private void listView1_Click
    (
      object sender,
      EventArgs e
    )
    {
    }

    private void Stop
    (
    )
    {
      if(!isPlaying)
        return;
      isPlaying=false;
      dw.WavStop();
    }

    /// <summary>
    /// Stops any playback and reloads the track's bytes only if it differs from the loaded one. It
    /// then applies the slider volume and starts playback on the device chosen in the combo box.
    /// </summary>
    private void Play
    (
      int i_music
    )
    {
      if(isPlaying)
        Stop();

      if(i_loadedMusic!=i_music)
      {
        if(!ReadWav(i_music))
        {
          MessageBox.Show("Internal error.",
                          "Error",
                          MessageBoxButtons.OK,
                          MessageBoxIcon.Error);
          return;
        }
        i_loadedMusic=i_music;
      }

      SetVolume();

      isPlaying=true;
      dw.WavPlay(comboBox1.SelectedIndex,
                 this.Handle,
                 wavdata,
                 wavsize.intro,
                 wavsize.loop);
    }

    /// <summary>
    /// Reads the intro and loop pieces into one array, intro first, so CDevWave finds the loop at
    /// offset wavsize.intro. Returns false and clears the loaded data when the track has no bytes
    /// or reading fails.
    /// </summary>
    private bool ReadWav
    (
      int i_music
    )
    {
      t_inf_music inf=inf_music[i_music];

      if(inf.intro>=0)
        wavsize.intro=inf_raw[inf.intro].length;
      else
        wavsize.intro=0;

      if(inf.loop>=0)
        wavsize.loop=inf_raw[inf.loop].length;
      else
        wavsize.loop=0;
      if(wavsize.intro+wavsize.loop==0)
      {
        UnloadWav();
        return false;
      }

      try
      {
        using(FileStream fsrc=File.OpenRead(g_filename))
        {
          wavdata=new byte[wavsize.intro+wavsize.loop];
          if(inf.intro>=0)
          {
            fsrc.Position=inf_raw[inf.intro].offset;
            fsrc.Read(wavdata, 0, (int)wavsize.intro);
          }
          if(inf.loop>=0)
          {
            fsrc.Position=inf_raw[inf.loop].offset;
            fsrc.Read(wavdata, (int)wavsize.intro, (int)wavsize.loop);
          }
        }
      }
      catch
      {
        UnloadWav();
        return false;
      }

      return true;
    }

    private void UnloadWav
    (
    )
    {
      wavsize.intro=0;
      wavsize.loop=0;
      // Leaves an empty array rather than null.
      wavdata=new byte[wavsize.intro+wavsize.loop];
      i_loadedMusic=-1;
    }

    /// <summary>
    /// The base handler runs first. MM_WOM_DONE, which arrives because CDevWave passes this form's
    /// handle as the callback, is then forwarded with the device handle and header pointer.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
      const int MM_WOM_DONE=0x03bd;

      base.WndProc(ref m);

      // メッセージフックを仕掛ける
      switch(m.Msg)
      {
      case MM_WOM_DONE:
        dw.MmWomDone(m.WParam, m.LParam);
        break;
      }
    }

    private void trackBar1_Scroll
    (
      object sender,
      EventArgs e
    )
    {
    }

    private void trackBar1_ValueChanged
    (
      object sender,
      EventArgs e
    )
    {
      SetVolume();
    }

    private void SetVolume()
    {
      // The slider's 0..255 value is copied into all four bytes, so both 16-bit channel halves of
      // the volume word get the same level; for example, 128 becomes 0x80808080.
      uint volume=(uint)trackBar1.Value;
      volume*=0x01010101;
      dw.SetVolume(volume);
    }
  }
}
