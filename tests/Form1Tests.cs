/*
 * Drives the player's main form by reflection and checks what it writes as raw PCM into a
 * temporary directory named by WINMM_STUB_OUT. Each test builds an archive of header-prefixed PCM
 * parts and drops it on the form, then answers the message boxes it raises. It selects list rows
 * and pumps the message loop until the expected bytes appear in waveout{device}.pcm. Form fields
 * are reached by name, and message boxes are answered from a WinForms timer that ticks inside
 * their modal loop.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Windows Forms under Mono wants its forms on one thread at a time
[CollectionDefinition("forms", DisableParallelization=true)]
public class FormsCollection
{
}

// What the player does, through Form1 as the program joins it, on the winmm stand-in (stubs/)
[Collection("forms")]
public class Form1Tests: IDisposable
{
  static readonly Type formType=Assembly.Load("Program").GetTypes().Single(t => t.Name=="Form1");

  readonly string dir=Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
  /// <summary>
  /// Field initializers run before the constructor body, so the form exists before the directory
  /// and variable do; both are in place before any test calls Show.
  /// </summary>
  readonly Form form=(Form)Activator.CreateInstance(formType);

  public Form1Tests()
  {
    Directory.CreateDirectory(dir);
    Environment.SetEnvironmentVariable("WINMM_STUB_OUT", dir);
  }

  public void Dispose()
  {
    // A visible form asks "Exit?" on Close, so the box is answered with OK.
    if(form.Visible)
      Answer(DialogResult.OK, form.Close);
    form.Dispose();
    Directory.Delete(dir, true);
  }

  T Field<T>
  (
    string name
  )
  {
    // Reads a private instance field of the form; a wrong name makes GetField return null and the
    // call throw.
    return (T)formType.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
  }

  // 0x18 バイトのヘッダ + 44.1kHz stereo 16bit の PCM (seed から増える値)
  static byte[] Part
  (
    int seed,
    int frames
  )
  {
    byte[] part=Enumerable.Repeat((byte)0x55, 0x18 + frames * 4).ToArray();
    // Writes frames*2 little-endian shorts counting up from seed, wrapping at the short range, so
    // Part(-9000, 8820) holds samples -9000 through 8639 after the 0x55-filled header.
    for(int i=0; i<frames * 2; i++)
      BitConverter.GetBytes((short)(seed + i)).CopyTo(part, 0x18 + i * 2);
    return part;
  }

  static byte[] Pcm
  (
    params byte[][] parts
  )
  {
    // The expected output is the parts with their 0x18-byte headers removed, in order.
    return parts.SelectMany(p => p.Skip(0x18)).ToArray();
  }

  string Archive
  (
    string file,
    params (string name, byte[] data)[] parts
  )
  {
    string path=Path.Combine(dir, file);
    using(BinaryWriter bw=new BinaryWriter(File.Create(path), Encoding.Unicode))
    {
      int offset=0;
      // Counts, name lengths and offsets are big-endian; names are UTF-16LE chars from the
      // writer's encoding.
      bw.Write(IPAddress.HostToNetworkOrder(parts.Length));
      foreach(var part in parts)
      {
        bw.Write(IPAddress.HostToNetworkOrder(part.name.Length));
        bw.Write(part.name.ToCharArray());
        // Offsets count from the start of the data block, not from the start of the file.
        bw.Write(IPAddress.HostToNetworkOrder(offset));
        offset+=part.data.Length;
      }
      // Pads the index to a multiple of four bytes before the data block.
      while(bw.BaseStream.Position % 4!=0)
        bw.Write((byte)0);
      foreach(var part in parts)
        bw.Write(part.data);
    }
    return path;
  }

  // 表示中のメッセージボックスに答え、その文を返す
  static string Answer
  (
    DialogResult result,
    Action action
  )
  {
    string text=null;
    using(System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer())
    {
      timer.Interval=50;
      timer.Tick+=(s, e) =>
      {
        // The Mono message box form keeps its text in a private field; setting DialogResult closes
        // it. With several boxes the last one's text wins, and null comes back if none appeared.
        foreach(Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name=="MessageBoxForm").ToList())
        {
          text=(string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
          box.DialogResult=result;
        }
      };
      timer.Start();
      // The timer ticks on the UI thread even while action blocks in a modal loop.
      action();
    }
    return text;
  }

  static void Pump
  (
    double seconds,
    Func<bool> done
  )
  {
    DateTime end=DateTime.Now.AddSeconds(seconds);
    while(!done() && DateTime.Now<end)
    {
      // Lets form timers and playback callbacks run while waiting, up to the deadline.
      Application.DoEvents();
      Thread.Sleep(10);
    }
  }

  byte[] Played
  (
    int dev,
    int length
  )
  {
    string path=Path.Combine(dir, "waveout" + dev + ".pcm");
    Pump(10, () => File.Exists(path) && new FileInfo(path).Length>=length);
    // Waits up to ten seconds for the device's output file to reach length bytes, and returns
    // whatever is there, or an empty array.
    return File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
  }

  void Drop
  (
    string path
  )
  {
    DragEventArgs e=new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
    // The protected handlers are called directly; DragEnter has to accept the file list with Copy
    // before the drop.
    typeof(Control).GetMethod("OnDragEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { e });
    Assert.Equal(DragDropEffects.Copy, e.Effect);
    typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { e });
  }

  string[] Rows()
  {
    // Each row is its subitem texts joined with "|", for example "bgm_0.wav|bgm_1.wav|00:03".
    return Field<ListView>("listView1").Items.Cast<ListViewItem>()
      .Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray();
  }

  // 起動してテストホストの引数 (存在しないファイル) の箱を閉じ、曲を並べて音量を最大にする
  void Start
  (
    params (string name, byte[] data)[] parts
  )
  {
    Answer(DialogResult.OK, form.Show);
    Drop(Archive("bgm.dat", parts));
    Field<TrackBar>("trackBar1").Value=255;
  }

  void Select
  (
    int row
  )
  {
    Field<ListView>("listView1").Items[row].Selected=true;
  }

  [Fact]
  public void StartListsTheDevicesAndOpensTheFirstArgument()
  {
    string text=Answer(DialogResult.OK, form.Show);

    // The test host's second command-line argument is expected not to exist, so the form reports
    // it on Show.
    Assert.Equal("file \"" + Environment.GetCommandLineArgs()[1] + "\" is not exist.", text);
    ComboBox combo=Field<ComboBox>("comboBox1");
    Assert.Equal(new[] { "-1 : stand-in mapper", "0 : stand-in device 0", "1 : stand-in device 1" }, combo.Items.Cast<string>());
    Assert.Equal(0, combo.SelectedIndex);
    Assert.Empty(Rows());
  }

  [Fact]
  public void DroppingAnArchiveListsItsTracks()
  {
    Drop(Archive("bgm.dat",
                 ("bgm_0.wav", Part(0, 44100)),
                 ("bgm_1.wav", Part(0, 88200)),
                 ("jingle_0.wav", Part(0, 44100)),
                 ("field_2.wav", Part(0, 88199))));

    // Durations count frames at 44100 per second: 44100 plus 88200 is 3 s, and 88199 frames
    // truncates to 00:01. An intro-only track leaves the second column empty, and a loop-only
    // track leaves the first empty.
    Assert.Equal(new[] { "bgm_0.wav|bgm_1.wav|00:03", "jingle_0.wav||00:01", "|field_2.wav|00:01" }, Rows());
  }

  [Fact]
  public void AMissingOrMalformedArchiveShowsItsErrorAndEmptiesTheList()
  {
    string good=Archive("good.dat", ("bgm_0.wav", Part(0, 1)));
    string missing=Path.Combine(dir, "missing.dat");
    string shortHeader=Path.Combine(dir, "short.dat");
    // A count of two in a six-byte file leaves no room for the index.
    File.WriteAllBytes(shortHeader, new byte[] { 0, 0, 0, 2, 0, 0 });

    Drop(good);
    Assert.Equal("file \"" + missing + "\" is not exist.", Answer(DialogResult.OK, () => Drop(missing)));
    Assert.Empty(Rows());

    // Covers a name with an embedded NUL and a part shorter than its 0x18-byte header; the short
    // header file comes last.
    foreach(string bad in new[] { Archive("nul.dat", ("bgm\0_0.wav", Part(0, 1))), Archive("part.dat", ("bgm_0.wav", new byte[0x17])), shortHeader })
    {
      Drop(good);
      Assert.Single(Rows());
      Assert.Equal("\"" + bad + "\" is a bad file.", Answer(DialogResult.OK, () => Drop(bad)));
      Assert.Empty(Rows());
    }
  }

  [Fact]
  public void SelectingARowPlaysTheIntroOnceThenTheLoopAgainAndAgain()
  {
    byte[] intro=Part(1000, 4410);
    byte[] loop=Part(-9000, 8820);
    Start(("bgm_0.wav", intro), ("bgm_1.wav", loop));

    Select(0);

    byte[] expected=Pcm(intro, loop, loop, loop);
    // Only the first three loop passes are compared, since playback keeps repeating.
    Assert.Equal(expected, Played(0, expected.Length).Take(expected.Length));
  }

  [Fact]
  public void AnIntroOnlyTrackPlaysOnceAndTheNextTrackStillStarts()
  {
    byte[] jingle=Part(1000, 4410);
    byte[] field=Part(-9000, 8820);
    Start(("jingle_0.wav", jingle), ("field_2.wav", field));

    Select(0);
    Played(0, Pcm(jingle).Length);
    // The pause shows that nothing follows the jingle before the next track is selected.
    Pump(0.5, () => false);
    Select(1);

    byte[] expected=Pcm(jingle, field);
    Assert.Equal(expected, Played(0, expected.Length).Take(expected.Length));
  }

  [Fact]
  public void SelectingAnotherRowStopsTheTrackAndPlaysTheNewOne()
  {
    byte[] intro=Part(1000, 4410);
    byte[] loop=Part(-9000, 8820);
    byte[] field=Part(20000, 8820);
    Start(("bgm_0.wav", intro), ("bgm_1.wav", loop), ("field_2.wav", field));

    Select(0);
    Played(0, Pcm(intro).Length);
    Select(1);
    // The length read just after switching marks where the first track was cut off.
    int stopped=(int)new FileInfo(Path.Combine(dir, "waveout0.pcm")).Length;

    byte[] expected=Pcm(intro, loop, loop).Take(stopped).Concat(Pcm(field, field)).ToArray();
    Assert.Equal(expected, Played(0, expected.Length).Take(expected.Length));
  }

  [Fact]
  public void TheSliderScalesTheVolumeOfThePlayingDevice()
  {
    byte[] field=Part(20000, 8820);
    Start(("field_2.wav", field));
    int half=Pcm(field).Length / 2;

    Select(0);
    int before=Played(0, half).Length;
    Field<TrackBar>("trackBar1").Value=128;

    // The first half-part after the change is skipped so that data already queued at the old
    // volume is not compared.
    byte[] played=Played(0, before + 2 * half);
    byte[] stream=Pcm(field, field, field, field);
    Assert.Equal(stream.Take(before), played.Take(before));
    for(int i=before + half; i<before + 2 * half; i+=2)
      Assert.Equal(BitConverter.ToInt16(stream, i) * 0x8080 / 0xFFFF, BitConverter.ToInt16(played, i));
  }

  [Fact]
  public void TheChosenDeviceTakesTheNextPlay()
  {
    byte[] jingle=Part(1000, 4410);
    Start(("jingle_0.wav", jingle));

    Field<ComboBox>("comboBox1").SelectedIndex=2;
    Select(0);

    Assert.Equal(Pcm(jingle), Played(1, Pcm(jingle).Length));
    Assert.False(File.Exists(Path.Combine(dir, "waveout0.pcm")));
  }

  [Fact]
  public void ClosingStopsPlaybackThenAsksAndCancelKeepsTheWindow()
  {
    byte[] field=Part(20000, 8820);
    Start(("field_2.wav", field));
    Select(0);
    Played(0, 1);

    Assert.Equal("Exit?", Answer(DialogResult.Cancel, form.Close));
    // Playback must already have stopped when the question is asked, and the length stays the same
    // after a cancel.
    long stopped=new FileInfo(Path.Combine(dir, "waveout0.pcm")).Length;
    Pump(0.5, () => false);

    Assert.True(form.Visible);
    Assert.Equal(stopped, new FileInfo(Path.Combine(dir, "waveout0.pcm")).Length);
    Assert.Equal("Exit?", Answer(DialogResult.OK, form.Close));
    Assert.True(form.IsDisposed);
  }
}
