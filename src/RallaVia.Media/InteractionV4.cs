/*
 * Binds one configured interaction to a program and its blocks, and turns its action into an
 * Execute delegate that runs when the trigger fires. Bind(IContext, Program.IElement) resolves the
 * background media and the event. It then sets a value-content provider and registers this element
 * in the When and Then lists of the target blocks or programs before choosing Execute. When the
 * then-target is a block, it hands over to the block overload, which may replace Execute, set a
 * format provider or build a speech queue. MultiContent(IContext) only speaks after
 * MultiContent(callback) has stored a callback and a block bind has created a queue.
 */
namespace RallaVia.Media {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading.Tasks;
  using Proto.Scms.V3.Media.Speech;

  /// <summary>
  /// 互動元素：依觸發事件執行對應的工作
  /// </summary>
  record InteractionV4(IProgram.Skd.Interaction Schema) : Interaction.IElement, Program.IElement<IProgram.Skd.Interaction> {
    /// <summary>
    /// 設定播音的回呼
    /// </summary>
    /// <param name="cb"></param>
    public void MultiContent(Interaction.IElement.Callback<IProgram.Skd.Block.SpeechText> cb) {
      // Uses the same lock as MultiContent(IContext), so swapping the callback cannot interleave
      // with a push that reads it.
      lock (this) {
        multiSpeech = cb;
      }
    }

    /// <summary>
    /// 將播音內容推入播音佇列
    /// </summary>
    /// <param name="o">上下文物件，接收更新事件的地方</param>
    public Task MultiContent(IContext o) {
      // Both checks return a finished task without speaking. The queue exists only after a block
      // bind for SpeakContents with a non-empty content list.
      lock (this) {
        // 播音佇列
        if (speechQueue == null) {
          return Task.CompletedTask;
        }
        // speechContents 各大項目依序播放
        if (multiSpeech == null) {
          return Task.CompletedTask;
        }

        return speechQueue.Push(o, multiSpeech);
      }
    }

    /// <summary>
    /// Project 綁定
    /// </summary>
    /// <param name="o">上下文物件，接收更新事件的地方</param>
    /// <param name="proj"></param>
    public void Bind(IContext o, Program.IElement proj) {
      
      // 取得背景媒體以及背景影片時間
      this.BG = proj.Root.Media(this.Attr.back_media_id);

      // 找到事件對接
      {
        // Event stays null when no entry matches both name and type; with duplicates the first
        // match wins.
        this.Event = proj.Root.Schema.event_list.FirstOrDefault(find
          => this.Schema.on.evt == find.name
          && this.Schema.on.type == find.type);
      }

      // 如果要綁定的項目是感測器的話
      if (!string.IsNullOrEmpty(this.Attr.sensor) && !string.IsNullOrEmpty(this.Attr.output)) {
        var sensor = o.Get<Sensor.ICache>();

        this.ValueContent(() => sensor.Text(this.Schema.todo.args));
      }

      // 不會有感測器名稱但是有內容的時候，通常是特效
      if (!string.IsNullOrEmpty(this.Attr.content)) {
        // Each ValueContent call replaces the provider set before it. A non-empty content
        // therefore overrides the sensor text, and ChangeStyle finally overrides both with a
        // provider returning null.
        this.ValueContent(() => this.Attr.content);
      }

      // 只有改變樣式不需要內容
      if (this.Then == Interaction.Type.ChangeStyle) {
        this.ValueContent(() => null);
      }

      // 可用來觸發的對象
      // 如果指定播放清單的話
      if (this.Schema.when.block_id != null) {
        proj.Block(this.Schema.when.block_id)?.When.Add(this);
      }
      if (this.Schema.when.prog_id != null) {
        // A program with no children gets the registration itself; otherwise only its children are
        // registered and the program is not. A null program is skipped.
        var prog = proj.Child(this.Schema.when.prog_id);
        if (prog?.Children == null || !prog.Children.Any()) {
          prog?.When.Add(this);
        } else {
          foreach (var item in prog.Children) {
            item?.When.Add(this);
          }
        }
      }
      if (this.Schema.when.type == Interaction.Type.Signage) {
        proj.Child(prog => prog.When.Add(this));
      }

      // 如果有沒有找到更新怎麼辦呢
      // Set before the then-bindings below, so an on-finished wrapper wraps the update or speech.
      if (
        new string[] { Interaction.Type.DisplayImage.Key
          , Interaction.Type.ChangeStyle.Key
          , Interaction.Type.ShowFormat.Key
          , Interaction.Type.ShowValue.Key
          , Interaction.Type.ShowImage.Key
        }.Contains(this.Then) && Execute == null
      ) {
        // The default display action recomputes the value through ValueChanged() and completes at
        // once. Then is compared against the Key strings of the listed types.
        this.Execute = (o, e) => {
          this.ValueChanged();
          return Task.CompletedTask;
        };
      }
      if (this.Then == Interaction.Type.SpeakContents && Execute == null) {
        // Speaking defers to MultiContent(o), which stays silent until both a queue and a callback
        // exist.
        this.Execute = (o, e) => this.MultiContent(o);
      }

      // 必須要先查清楚來自哪個播放清單
      if (this.Schema.then.block_id != null) {
        var block = proj.Block(this.Schema.then.block_id);
        block?.Then.Add(this);
        if (block != null) {
          // The block overload runs after the defaults above, so block-level actions such as
          // PlayNextItem replace the default Execute. ShowFormat keeps the default Execute and
          // only gains a format provider.
          Bind(o, block);
        }
      }
      if (this.Schema.then.prog_id != null) {
        proj.Child(this.Schema.then.prog_id)?.Then.Add(this);
      }
      if (this.Schema.then.type == Interaction.Type.Signage) {
        proj.Child(prog => prog.Then.Add(this));
      }

      // 然後？在這一個看板之中播音，控制音訊與視訊的介面功能
      if (this.Schema.then.type == Interaction.Type.Signage) {
        // Each branch below replaces any Execute chosen earlier. The navigation branches return
        // o.Wait() instead of completing immediately.
        var play = o.Get<Program.IControl>();
        var args = this.Schema.todo.args;

        if (this.Then == Interaction.Type.PlayDefaultProg) {
          this.Execute = (o, e) => {
            play.Home(o, e);
            return o.Wait();
          };
        }
        else if (this.Then == Interaction.Type.PlayPrevProg) {
          this.Execute = (o, e) => {
            play.Prev(o, e);
            return o.Wait();
          };
        }
        else if (this.Then == Interaction.Type.PlayProg) {
          this.Execute = (o, e) => {
            play.Play(o, (e, this.Schema.todo.prog_id));
            return o.Wait();
          };
        }
        else if (this.Then == Interaction.Type.CallHttp) {
          this.Execute = (o, e) => {
            // Falls back to GET and an empty URL when the arguments omit them.
            var http = new Device.IDesktop.HTTP(args.method ?? "GET", args.url ?? string.Empty);

            return o.Get<Device.IDesktop>().Launch(o, http);
          };
        }
        else if (this.Then == Interaction.Type.RunExe) {
          this.Execute = (o, e) => {
            var desktop = o.Get<Device.IDesktop>();
            // The path falls back to empty, while the arguments are passed on as given, possibly
            // null.
            var info = desktop.Command(args.windows?.path ?? string.Empty, args.windows?.args);
            
            return desktop.Launch(o, desktop.Silent(info));
          };
        }
        else if (this.Then == Interaction.Type.Minimize) {
          this.Execute = (o, e) => {
            play.Hide(o, e);
            return Task.CompletedTask;
          };
        }
        else if (this.Then == Interaction.Type.ShowDialog) {
          var popup = proj.Child(args.program_id_by_dialog);
          // A positive dialog_display_seconds wins; otherwise the popup's own Duration is used,
          // then 1000 seconds. For example, 15 gives 15 s, while 0 with a popup Duration of 30 s
          // gives 30 s.
          var duration = args.dialog_display_seconds > 0 ?
            TimeSpan.FromSeconds((double)args.dialog_display_seconds!) :
            popup?.Duration ?? TimeSpan.FromSeconds(1000);

          // With no popup found, Execute is left as it was.
          if (popup != null) {
            this.Execute = (o, e) => o.Then(() => {
              o.Cancel(duration);

              play.Show(o, (e, popup));
            });
          }
        }
        
        // 如果需要的話，需要指定程序完成之後所要做的事情，當接收到通知可以停下來的時候
        // 實施了上述的機制之後，改變程序 GO wait ... 立刻啟動需求
        // PlayDefaultProg 最主要目的是讓程序得以返回初始，中斷目前的播放
        if (args.on_finished == Interaction.Type.PlayDefaultProg) {
          if (proj.Home != null) {
            // Captures the Execute chosen above so the wrapper runs it first. If there is none, or
            // it returns null, the wrapper falls back to o.Wait(). play.Next is called right after
            // prev returns its task, not after that task completes.
            var prev = Execute;
            
            this.Execute = (o, e) => {
              var task = prev?.Invoke(o, e);

              if (task == null) {
                task = o.Wait();
              }

              play.Next(o, (e, proj.Home));
              
              return task;
            };
          }
        }
      }
    }

    /// <summary>
    /// Block 區塊綁定
    /// </summary>
    /// <param name="o">上下文物件，接收更新事件的地方</param>
    /// <param name="block"></param>
    public void Bind(IContext o, Block.IElement block) {
      // Applies only when the then-target is a block. Each branch replaces Execute with a playlist
      // action on that block, and PlayFirstItem jumps to index 0.
      if (this.Then == Interaction.Type.PlayDefaultPlaylist) {
        this.Execute = (o, e) => {
          block.Home(o, e);
          return o.Wait();
        };
      }
      else if (this.Then == Interaction.Type.PlayPlaylist) {
        // 這是個相當重要的功能，可以自由的選定某個清單，從指定通知事件-啟動
        this.Execute = (o, e) => {
          block.Play(o, (e, this.Schema.todo.playlist_id));
          return o.Wait();
        };
      }
      else if (this.Then == Interaction.Type.PlayNextItem) {
        this.Execute = (o, e) => {
          block.Next(o, e);
          return o.Wait();
        };
      }
      else if (this.Then == Interaction.Type.PlayPrevItem) {
        this.Execute = (o, e) => {
          block.Prev(o, e);
          return o.Wait();
        };
      }
      else if (this.Then == Interaction.Type.PlayFirstItem) {
        this.Execute = (o, e) => {
          block.Goto(o, (e, 0));
          return o.Wait();
        };
      }
      else if (this.Then == Interaction.Type.ShowFormat) {
        var sensor = o.Get<Sensor.ICache>();
        // Builds one replacer per variable: $"{{{{{va.index}}}}}" yields the placeholder text, so
        // index 2 matches "{{2}}". A missing sensor value passes null to Replace, which removes
        // the placeholder. Select is lazy, so sensor values are read on each ValueContent call.
        var format = block.Schema.argument?.format_variable_list?.Select(va => new Func<string, string>(text => {
          return text.Replace($"{{{{{va.index}}}}}", sensor.Find(va)?.ToString());
        }));

        // Aggregate feeds content_format through the replacers in list order. For example, "Temp
        // {{1}}C" with sensor value 25 becomes "Temp 25C".
        this.ValueContent(() => format?.Aggregate(block.Schema.argument?.content_format ?? string.Empty, (text, fmt) => fmt(text)) ?? string.Empty);
      }
      else if (this.Then == Interaction.Type.SpeakContents) {
        // 不會有內容影響到播音佇列
        if (block.Schema.argument?.content_list?.Any() == true) {
          // Contents are sorted by index and fixed once at bind time. is_interrupt_speech chooses
          // between cancelling the running speech and queueing behind it.
          var contents = block.Schema.argument.content_list.OrderBy(item => item.index).ToList();

          this.speechQueue = block.Schema.argument?.is_interrupt_speech == true ?
            new SpeechQueueInterruptable(contents) :
            new SpeechQueueCompletable(contents);
        }
      }

      // 如果需要的話，需要指定程序完成之後所要做的事情，當接收到通知可以停下來的時候
      // 實施了上述的機制之後，改變程序 GO wait ... 立刻啟動需求
      // PlayDefaultProg 最主要目的是讓程序得以返回初始，中斷目前的播放
      if (this.Attr.on_finished == Interaction.Type.PlayDefaultPlaylist) {
        // Same wrapping as the program-level on-finished case. After the previous action, the
        // block moves to its default playlist id, which is null when there is no default.
        var prev = this.Execute;

        this.Execute = (o, e) => {
          var task = prev?.Invoke(o, e);

          if (task == null) {
            task = o.Wait();
          }

          block.Next(o, (e, block.Default?.Schema.id));

          return task;
        };
      }
    }

    #region 外顯資料
    /// <summary>
    /// Set through MultiContent(callback); read only inside MultiContent(IContext).
    /// </summary>
    private Interaction.IElement.Callback<IProgram.Skd.Block.SpeechText>? multiSpeech;
    /// <summary>
    /// 播音佇列
    /// </summary>
    private SpeechQueue? speechQueue;
    /// <summary>
    /// 值改變時
    /// </summary>
    private Action<object>? valueChanged;
    /// <summary>
    /// 取得數值
    /// </summary>
    private Func<object?>? valueContent;

    public object? ValueContent() {
      lock (this) {
        // The provider runs while this object is locked, so a slow sensor read blocks setters on
        // the same instance.
        return valueContent?.Invoke();
      }
    }
    public void ValueContent(Func<object?> cb) {
      lock (this) {
        this.valueContent = cb;
      }
    }
    public void ValueChanged(Action<object> cb) {
      lock (this) {
        this.valueChanged = cb;
      }
    }
    public void ValueChanged(object? value) {
      lock (this) {
        if (this.valueChanged == null) {
          return;
        }

        // The value is forwarded even when null.
        this.valueChanged(value!);
      }
    }
    /// <summary>
    /// Re-enters the same lock through ValueContent() and ValueChanged(object), which Monitor
    /// allows. It only skips when no provider is set, so the null from a ChangeStyle provider is
    /// still forwarded.
    /// </summary>
    public void ValueChanged() {
      lock (this) {
        if (this.valueContent == null) {
          return;
        }

        var value = this.ValueContent();

        this.ValueChanged(value!);
      }
    }
    #endregion
    #region 外顯模組
    public IProgram.Skd.Interaction Schema {
      get;
      init;
    } = Schema;

    public IProgram.Skd.Interaction.Arguments Attr
      => this.Schema.todo.args;

    /// <summary>
    /// 事件
    /// </summary>
    public IProgram.Skd.Event? Event {
      get;
      set;
    }

    /// <summary>
    /// 畫面
    /// </summary>
    public Program.IMedia? BG {
      get;
      set;
    }
    #endregion
    #region 輔助功能
    /// <summary>
    /// 觸發的條件
    /// </summary>
    public string When { get; } = Schema.on.evt;
    /// <summary>
    /// 觸發後要執行的動作
    /// </summary>
    public string Then { get; } = Schema.todo.action;
    #endregion

    #region 執行期模組
    /// <summary>
    /// 執行的工作
    /// </summary>
    public Func<IContext, SensorTriggered, Task>? Execute {
      get;
      set;
    }

    /// <summary>
    /// 播音佇列
    /// </summary>
    private abstract record SpeechQueue(IEnumerable<IProgram.Skd.Block.SpeechText> Contents) {
      public abstract Task Push(
        IContext o,
        Interaction.IElement.Callback<IProgram.Skd.Block.SpeechText> cb);
    }

    /// <summary>
    /// 會先執行完某個清單後才會執行
    /// </summary>
    private record SpeechQueueCompletable(
      IEnumerable<IProgram.Skd.Block.SpeechText> Contents,
      int MAXCOUNT = 99) : SpeechQueue(Contents) {
      /// <summary>
      /// Context of the speech currently being played. It is cleared only by End once the queue
      /// drains.
      /// </summary>
      private IContext? running;
      private readonly List<(IContext, IEnumerable<SpeechContent>)> queue = new();

      public override Task Push(
        IContext o,
        Interaction.IElement.Callback<IProgram.Skd.Block.SpeechText> cb) {
        lock (this) {
          // 又需要對列啦
          if (!Contents.Any()) {
            return Task.CompletedTask;
          }
          // Checked before adding, so only a push that finds the queue empty may start Pop.
          var empty = !queue.Any();
          var sensor = o.Get<Sensor.ICache>();
          var items = Contents.Select(a => new SpeechContent(sensor, a));

          // Each push gets its own Next() context, so cancelling one speech leaves the others
          // queued.
          this.Push(o.Next(), items.ToList());

          // 佇列原本就有工作的話，交由執行中的流程接續處理
          if (!empty) {
            return Task.CompletedTask;
          }
          // 正在執行的話，等目前的工作結束後再接續
          if (this.running?.Cancelled() == false) {
            return Task.CompletedTask;
          }

          // Pairs with the SpeechUnfocused that End emits when the queue drains.
          o.Emit(new SpeechFocused());

          return Pop(cb);
        }
      }

      private void Push(IContext o, IEnumerable<SpeechContent> contents) {
        lock (this) {
          this.queue.Add((o, contents));

          // Drops the oldest pending pushes. With MAXCOUNT 99, the 100th waiting push evicts the
          // first.
          while (this.queue.Count > this.MAXCOUNT) {
            this.queue.RemoveAt(0);
          }
        }
      }

      private Task Pop(
        Interaction.IElement.Callback<IProgram.Skd.Block.SpeechText> cb) {
        lock (this) {
          // An empty list yields the default tuple, with both parts null, which ends the loop.
          var (o, contents) = this.queue.FirstOrDefault();

          if (o == null
            && contents == null) {
            // 都被取消執行啦，利用這個機會讓正在執行的工作可以停止
            return End();
          }

          // The entry is removed before playing, so pushes arriving during playback queue behind
          // it.
          this.queue.RemoveAt(0);
          this.running = o;

          // Plays each item in order and stops early once the context is cancelled. The
          // continuation runs whatever the outcome and recurses into Pop for the next entry.
          // Unwrap flattens the nested task.
          return o.Then(async () => {
            foreach (var content in contents) {
              if (o.Cancelled()) {
                return;
              }
              await cb.Invoke(o, content);
            }
          }).ContinueWith(_ => {
            return this.Pop(cb);
          }).Unwrap();
        }
      }

      /// <summary>
      /// 中斷
      /// </summary>
      private Task End() {
        lock (this) {
          // Unfocused is emitted before cancelling so listeners still get it on a live context.
          this.running?.Emit(new SpeechUnfocused());
          this.running?.Cancel();
          this.running = null;

          return Task.CompletedTask;
        }
      }
    }

    /// <summary>
    /// 不執行完，直接執行最後一個就行
    /// </summary>
    private record SpeechQueueInterruptable(
      IEnumerable<IProgram.Skd.Block.SpeechText> Contents) : SpeechQueue(Contents) {
      private IContext? running;

      /// <summary>
      /// 推入任務，一次只能有一個工作存活，取消先前的工作
      /// 重要的特性是：先取消先前的工作，後執行新工作
      /// </summary>
      public override Task Push(
        IContext o,
        Interaction.IElement.Callback<IProgram.Skd.Block.SpeechText> cb) {
        lock (this) {
          // 又需要對列啦
          if (!Contents.Any()) {
            return Task.CompletedTask;
          }
          // Records whether a speech was already active. A replacement keeps focus, so
          // SpeechFocused is emitted only when nothing was running.
          var cancelled = this.running != null;

          this.running?.Cancel();
          // Each push gets a fresh Next() context, and the old one is cancelled first, so its loop
          // stops at the next item check.
          this.running = o = o.Next();

          if (!cancelled) {
            o.Emit(new SpeechFocused());
          }

          return Pop(o, cb);
        }
      }

      /// <summary>
      /// 彈出任務
      /// 重要的特性是：先取消先前的工作，後執行新工作
      /// </summary>
      private Task Pop(
        IContext o,
        Interaction.IElement.Callback<IProgram.Skd.Block.SpeechText> cb) {
        return o.Then(async () => {
          // Contents are built inside Then, so sensor values are read when the speech actually
          // starts.
          var sensor = o.Get<Sensor.ICache>();
          var items = Contents.Select(a => new SpeechContent(sensor, a));

          foreach (var item in items) {
            if (o.Cancelled()) {
              return;
            }

            await cb.Invoke(o, item);
          }
        }).ContinueWith(_ => {
          lock (this) {
            // A cancelled context emits nothing here; only a speech that finished on its own
            // releases focus.
            if (!o.Cancelled()) {
              o.Emit(new SpeechUnfocused());
            }

            // A newer push may already have replaced running; only this speech's own context is
            // released, so the newer speech goes on.
            o.Cancel();
            if (this.running == o) {
              this.running = null;
            }
          }
        }, o.Cancellation()); // 這個機制很重要，不然會發生內存泄漏；用來繞過 o.Cancel 時不關掉新的上下文物件（下一個）
      }
    }

    /// <summary>
    /// 播音內容
    /// </summary>
    /// <param name="Item">配音物件</param>
    private record SpeechContent(
      IProgram.Skd.Block.SpeechText Item
    ) : Interaction.IContent<IProgram.Skd.Block.SpeechText> {
      public string? Display {
        get;
        init;
      }
      public string? Speech {
        get;
        init;
      }

      /// <summary>
      /// 依感測器資料產生顯示與播音內容
      /// </summary>
      public SpeechContent(Sensor.ICache sensor, IProgram.Skd.Block.SpeechText Item) : this(Item) {
        // Display stays null unless is_display_text is set. An empty content_format gives an empty
        // string.
        if (Item.is_display_text == true) {
          var format = Item.format_variable_list?.Select(va => new Func<string, string>(text => {
            return text.Replace($"{{{{{va.index}}}}}", sensor.Find(va)?.ToString());
          }));

          this.Display = !string.IsNullOrEmpty(Item.content_format)
            ? format?.Aggregate(Item.content_format, (text, format) => format(text)) ?? string.Empty
            : string.Empty;
        }
        if (Item.is_tts_play == true) {
          // A null number_speech casts from 0.
          var sayasnum = (SayAsNumber)Item.number_speech.GetValueOrDefault() == SayAsNumber.Regular;
          var format = Item.speech_format_variable_list?.Select(va => new Func<string, string>(text => {
            var value = sensor.Find(va)?.ToString();

            // Integer values are spelled digit by digit: "377" becomes <say-as
            // interpret-as="characters">377</say-as>. Values such as "3.5" are inserted unchanged,
            // and a missing value becomes "".
            if (sayasnum && int.TryParse(value, out var _)) {
              // 會變成1234這樣唸 <say-as interpret-as="characters">377</say-as>
              return text.Replace($"{{{{{va.index}}}}}", $@"<say-as interpret-as=""characters"">{value}</say-as>");
            }
            return text.Replace($"{{{{{va.index}}}}}", value ?? "");
          }));

          this.Speech = !string.IsNullOrEmpty(Item.speech_format)
            ? format?.Aggregate(Item.speech_format, (text, format) => format(text)) ?? string.Empty
            : string.Empty;

          // 說完之後可以停多久再播下個內容
          if (Item.break_time > 0) {
            // Appends a pause after the speech; for example, break_time 2 adds <break time="2s"/>.
            this.Speech += $@"<break time=""{Item.break_time}s""/>";
          }
        }
      }
    }
    #endregion
  }
}
