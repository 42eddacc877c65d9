/*
 * Turns a freshly loaded schedule model into linked objects. Media gets file URIs, and programs
 * get ordered child programs. Blocks get their media, sorted play items and button styles.
 * Interactions are attached to the blocks or programs they listen on and receive an Execute
 * delegate for their action. Format on the schedule root drives the rest: it formats media, then
 * each program, then resolves each schedule item's program. Lookups run at format time and are
 * captured in delegates, so a missing target only surfaces as a NotFound error when its delegate
 * runs.
 */
using RallaVia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace RallaVia
{
    /// <summary>Extension class for RallaVia three model.</summary>
    internal static class Extensions
    {
        /// <summary>Format for media model.</summary>
        /// <param name="media">Target media.</param>
        /// <param name="o">Context to supports extension methods.</param>
        public static void Format(this RallaVia.IProgram.Skd.Media media, IContext o)
        {
            var repoMedia = o.Service<IRepo.Media>();

            // A null or empty url leaves Uri unchanged. Otherwise the repository resolves a file,
            // and its full path becomes the Uri whether or not that file exists.
            if (!string.IsNullOrEmpty(media.url))
            {
                IFile media_file = repoMedia.Find(o, media);
                media.Uri = new Uri(media_file.Info.FullName);
            }
            if (!string.IsNullOrEmpty(media.thumbnail_video_frame_1_url))
            {
                //Find media by thumbnail
                var thumb_file = repoMedia.Find(o, media, media.thumbnail_video_frame_1_url);
                // Unlike Uri, Thumb becomes null when the resolved thumbnail file does not exist.
                media.Thumb = thumb_file.Info.Exists ? new Uri(thumb_file.Info.FullName) : null;
            }
        }

        /// <summary>Format for skd model.</summary>
        /// <param name="root">Target skd.</param>
        /// <param name="o">Context to supports extension methods.</param>
        public static void Format(this IProgram.Skd root, IContext o)
        {
            // Media is formatted first, then programs, which link blocks, children and
            // interactions. Schedule items are linked last, so they refer to already formatted
            // programs.
            foreach (var media in root.media_list) { media.Format(o); }
            foreach (var prog in root.prog_list) { prog.Format(root, o); }

            foreach (var skd in root.skditem_list)
            {
                // A schedule item whose prog_id matches no program gets a null Program. If ids
                // repeat, the first program in prog_list wins.
                skd.Program = root.prog_list.FirstOrDefault(find => find.id == skd.prog_id);
            }
        }

        /// <summary>Format for program interaction model.</summary>
        /// <param name="interact">Target interaction.</param>
        /// <param name="prog">Affected program.</param>
        public static void Format(this IProgram.Skd.Interaction interact, IProgram.Skd.Program prog)
        {
            // A disabled interaction is added to no When or Then list and gets no Execute
            // delegate.
            if (interact.disable == true) return; //This interaction was disabled.

            // When
            {
                // The block_id, prog_id and type checks are independent. One interaction can land
                // on a block, a direct child and every signage child at once.
                if (interact.when.block_id != null)
                {
                    // Block searches this program's own blocks first, then descends into child
                    // programs depth-first.
                    var find = prog.Block(interact.when.block_id.Value);
                    find?.When.Add(interact);
                }
                if (interact.when.prog_id != null)
                {
                    // Child looks only at direct children, so a grandchild id finds nothing and
                    // the interaction is dropped silently.
                    var find = prog.Child(interact.when.prog_id.Value);
                    find?.When.Add(interact);
                }
                if (interact.when.type == IProgram.Skd.Interaction.TypeBlock)
                {
                }
                else if (interact.when.type == IProgram.Skd.Interaction.TypeProgram)
                {
                }
                else if (interact.when.type == IProgram.Skd.Interaction.TypeSignage)
                {
                    //Let the children program load and show first
                    var skip_first_child = interact.on.evt == IProgram.Skd.Interaction.IdleTimeout
                        && interact.then.type == IProgram.Skd.Interaction.TypeSignage
                        && (interact.todo.action == IProgram.Skd.Interaction.Start
                        || interact.todo.action == IProgram.Skd.Interaction.PlayDefaultProg);

                    // The cast to Prog throws if any child is not a Prog. When no child has index
                    // 0, first_child is null and every child receives the interaction. A program
                    // without a progitem list has no Children and no child receives it.
                    var first_child = prog.Children?.FirstOrDefault(find => ((IProgram.Skd.Prog)find).index == 0);

                    // With children at indexes 0, 1 and 2 and an idle-timeout start on signage,
                    // skip_first_child is true. Children 1 and 2 get the interaction and child 0
                    // does not. With any other event or action, all three get it.
                    foreach (var child in prog.Children ?? Enumerable.Empty<IProgram.Skd.Program>())
                    {
                        if (skip_first_child == false)
                        {
                            child.When.Add(interact);
                            continue;
                        }

                        // The match is by id, so any other child carrying the same id as the
                        // index-0 child is skipped as well.
                        if (child.id != first_child?.id)
                        {
                            child.When.Add(interact);
                            continue;
                        }
                    }
                }
            }

            // Then
            {
                // Block-level Format assigns Execute for the block action. When the then type is
                // also signage, program-level Format runs afterwards and can replace or wrap that
                // Execute.
                if (interact.then.block_id != null)
                {
                    var find = prog.Block(interact.then.block_id.Value);
                    find?.Then.Add(interact);
                    find?.Format(interact);
                }
                if (interact.then.type == IProgram.Skd.Interaction.TypeBlock)
                {
                }
                else if (interact.then.type == IProgram.Skd.Interaction.TypeProgram)
                {
                }
                else if (interact.then.type == IProgram.Skd.Interaction.TypeSignage)
                {
                    // Program actions resolve against this program's children, for example the
                    // child at progitem index 0 for the default program.
                    prog.Format(interact);
                }
            }
        }

        /// <summary>Format for block model.</summary>
        /// <param name="block">Target block.</param>
        /// <param name="interact">Affect interaction.</param>
        public static void Format(this IProgram.Skd.Block block, IProgram.Skd.Interaction interact)
        {
            var args = interact.todo.args;
            // The first playlist flagged is_default is taken. It is captured once here, so later
            // changes to playlist_list are not seen by the delegates.
            var default_playlist = block.playlist_list.FirstOrDefault(playlist => playlist.is_default == true);

            if (interact.todo.action == IProgram.Skd.Interaction.PlayDefaultPlaylist)
            {
                // A missing default playlist is reported only when the delegate runs, as a
                // NotFound carrying the block path.
                interact.Execute = (o, e) =>
                {
                    var player = o.Service<IPlayer3>();
                    var view = player.Find(block);
                    if (default_playlist is null)
                    {
                        var err = new NotFound(o, 404);
                        err.Detail = $"default playlist not found";
                        err.Instance = $"/blocks/{block.id}";

                        throw err;
                    }

                    view.Play(o, default_playlist.id, e, new() { Replay = args.replay });
                    return o.Wait();
                };
            }
            else if (interact.todo.action == IProgram.Skd.Interaction.PlayPlaylist)
            {
                var playlist = block.playlist_list.FirstOrDefault(playlist => playlist.id == interact.todo.playlist_id);

                interact.Execute = (o, e) =>
                {
                    var player = o.Service<IPlayer3>();
                    var view = player.Find(block);
                    if (playlist is null)
                    {
                        var err = new NotFound(o, 404);
                        err.Detail = $"playlist not found";
                        err.Instance = $"/blocks/{block.id}/playlists/{interact.todo.playlist_id}";

                        throw err;
                    }

                    view.Play(o, playlist.id, e, new() { Replay = args.replay });
                    return o.Wait();
                };
            }
            else if (interact.todo.action == IProgram.Skd.Interaction.PlayNextItem)
            {
                // Next, Prev and Goto act on whichever view the player returns for this block at
                // the moment the delegate runs.
                interact.Execute = (o, e) =>
                {
                    var player = o.Service<IPlayer3>();
                    var view = player.Find(block);

                    view.Next(o, e);
                    return o.Wait();
                };
            }
            else if (interact.todo.action == IProgram.Skd.Interaction.PlayPrevItem)
            {
                interact.Execute = (o, e) =>
                {
                    var player = o.Service<IPlayer3>();
                    var view = player.Find(block);

                    view.Prev(o, e);
                    return o.Wait();
                };
            }
            else if (interact.todo.action == IProgram.Skd.Interaction.PlayFirstItem)
            {
                interact.Execute = (o, e) =>
                {
                    var player = o.Service<IPlayer3>();
                    var view = player.Find(block);

                    // Position 0 is addressed directly. Play items were sorted by ascending index
                    // when the block was formatted.
                    view.Goto(o, 0, e);
                    return o.Wait();
                };
            }

            // Actions matched by no branch above leave Execute as it was, which may be null. The
            // wrapper below is added only when a default playlist exists.
            if (args.on_finished == IProgram.Skd.Interaction.PlayDefaultPlaylist && default_playlist is not null)
            {
                // The previous delegate is held in a local before reassignment. Reading
                // interact.Execute inside the new lambda would call the wrapper itself and
                // recurse.
                var execute = interact.Execute;
                interact.Execute = (o, e) =>
                {
                    var task = execute?.Invoke(o, e);
                    // With no earlier action, the returned task comes from o.Wait().
                    if (task is null) task = o.Wait();

                    var player = o.Service<IPlayer3>();
                    var view = player.Find(block);

                    // The default playlist id is handed to Next after the action has been started.
                    // The action's own task is returned unchanged.
                    view.Next(o: o, item_id: default_playlist.id);
                    return task;
                };
            }
        }

        /// <summary>Format for block model.</summary>
        /// <param name="block">Target block.</param>
        /// <param name="root">Affected skd.</param>
        public static void Format(this IProgram.Skd.Block block, IProgram.Skd root)
        {
            // Blocks with block_type_id 1002 are left as they are. No media, play item media,
            // sorting or button is set for them.
            if (block.block_type_id == 1002)
            {
                return;
            }
            else
            {
                if (block.media_id != null)
                {
                    // Media becomes null when media_id matches nothing in media_list.
                    block.Media = root.media_list.FirstOrDefault(media => media.id == block.media_id);
                }

                foreach (var playlist in block.playlist_list)
                {
                    foreach (var item in playlist.playitem_list)
                    {
                        // Every play item is relinked, to null when its media_id is not in
                        // media_list.
                        item.Media = root.media_list.FirstOrDefault(media => media.id == item.media_id);
                    }
                    // Sorts in place by ascending index. List sorting is unstable, so items with
                    // equal index may come out in any order.
                    playlist.playitem_list.Sort((a, b) => a.index.CompareTo(b.index));
                }

                if (block.style_id != null)
                {
                    // A style_id with no matching style leaves Button null through the
                    // null-conditional call.
                    block.Button = root.style_list.FirstOrDefault(find => find.id == block.style_id)?.Button(root, block);
                }
            }
        }

        /// <summary>Format for program model.</summary>
        /// <param name="prog">Target program.</param>
        /// <param name="interact">Affect interaction.</param>
        public static void Format(this IProgram.Skd.Program prog, IProgram.Skd.Interaction interact)
        {
            var args = interact.todo.args;
            // The lambda parameter named prog is each child, not the outer program. The result is
            // null when Children is null or no child's progitem has index 0.
            var default_program = prog.Children?.FirstOrDefault(prog => prog.progitem?.index == 0);

            // As with blocks, a missing target throws NotFound only when the delegate runs, not
            // while formatting.
            if (interact.todo.action == IProgram.Skd.Interaction.PlayDefaultProg)
            {
                interact.Execute = (o, e) =>
                {
                    var player = o.Service<IPlayer3>();
                    if (default_program is null)
                    {
                        var err = new NotFound(o, 404);
                        err.Detail = "default program not found";

                        throw err;
                    }
                    player.Play(o: o, id: default_program.id, trigger: e, config: new() { Replay = args.replay });
                    return o.Wait();
                };
            }
            else if (interact.todo.action == IProgram.Skd.Interaction.PlayPrevProg)
            {
                interact.Execute = (o, e) =>
                {
                    var player = o.Service<IPlayer3>();
                    // Prev needs no lookup here; it relies entirely on the player's own position.
                    player.Prev(o, e);
                    return o.Wait();
                };
            }
            else if (interact.todo.action == IProgram.Skd.Interaction.PlayProg)
            {
                // Only direct children are searched, once, at format time. The found program is
                // captured by the delegate.
                var find = prog.Children?.FirstOrDefault(prog => prog.id == interact.todo.prog_id);

                interact.Execute = (o, e) =>
                {
                    var player = o.Service<IPlayer3>();
                    if (find is null)
                    {
                        var err = new NotFound(o, 404);
                        err.Detail = $"program not found";
                        err.Instance = $"/programs/{interact.todo.prog_id}";

                        throw err;
                    }

                    player.Play(o: o, id: find.id, trigger: e, config: new() { Replay = args.replay });
                    return o.Wait();
                };
            }
            else if (interact.todo.action == IProgram.Skd.Interaction.Start)
            {
            }
            else if (interact.todo.action == IProgram.Skd.Interaction.Stop)
            {
            }
            else if (interact.todo.action == IProgram.Skd.Interaction.CallHttp)
            {
                interact.Execute = async (o, e) =>
                {
                    var device = o.Service<IDevice>();
                    // A missing method falls back to GET and a missing url to an empty string.
                    var cmd = new IDevice.HTTP(method: args.method ?? "GET", url: args.url ?? string.Empty);

                    await device.Launch(o, cmd);
                };
            }
            else if (interact.todo.action == IProgram.Skd.Interaction.RunExe)
            {
                interact.Execute = async (o, e) =>
                {
                    var device = o.Service<IDevice>();
                    // Both args.windows and its path may be absent. The path then becomes empty,
                    // and the command is passed through Silent before launch.
                    var cmd = device.Command(path: args.windows?.path ?? string.Empty, arg: args.windows?.args);

                    await device.Launch(o, device.Silent(cmd));
                };
            }
            else if (interact.todo.action == IProgram.Skd.Interaction.Minimize)
            {
                // With idle_seconds_play_program null, the span is 60 seconds; with 15 it is 15
                // seconds. The options are built once and shared by every run.
                var span = TimeSpan.FromSeconds(args.idle_seconds_play_program ?? 60);
                var options = new IPlayer3.HideOptions(span);
                interact.Execute = (o, e) =>
                {
                    var player = o.Service<IPlayer3>();
                    // The delegate returns an already completed task, so callers do not wait on
                    // the stop.
                    player.Stop(o, config: options);
                    return Task.CompletedTask;
                };
            }

            // This wraps Execute exactly like the block version, but hands the default child
            // program's id to the player's Next.
            if (args.on_finished == IProgram.Skd.Interaction.PlayDefaultProg && default_program is not null)
            {
                var execute = interact.Execute;
                interact.Execute = (o, e) =>
                {
                    var task = execute?.Invoke(o, e);
                    if (task is null) task = o.Wait();

                    var player = o.Service<IPlayer3>();
                    player.Next(o: o, item_id: default_program.id);
                    return task;
                };
            }
        }

        /// <summary>Format for program model.</summary>
        /// <param name="prog">Target program.</param>
        /// <param name="root">Affected skd.</param>
        /// <param name="o">Affected context to supports service for formatting.</param>
        public static void Format(this IProgram.Skd.Program prog, IProgram.Skd root, IContext o)
        {
            // Children is a deferred query, re-run on each enumeration. Progitems are ordered by
            // index, mapped to programs by prog_id, and unmatched ids are dropped. For example,
            // items (index 2, prog 7) and (index 0, prog 9) give programs 9 then 7. A null
            // progitem_list leaves Children null.
            prog.Children = prog.progitem_list?
                .OrderBy(find => find.index)
                .Select(item => root.prog_list.FirstOrDefault(find => find.id == item.prog_id))
                .Where(find => find != null)
                .Cast<IProgram.Skd.Program>();

            // Media becomes null when back_media_id matches no media.
            if (prog.back_media_id != null)
            {
                prog.Media = root.media_list.FirstOrDefault(media => media.id == prog.back_media_id);
            }

            foreach (var block in prog.block_list)
            {
                // Blocks must be formatted before grouping, because Buttons reads block.Button,
                // which block formatting assigns from the style.
                block.Format(root: root);
            }

            // Group yields each distinct, non-empty group name among this program's blocks.
            foreach (var group_name in prog.Group())
            {
                //Get other buttons in group
                var other_buttons = prog.Buttons(group: group_name);

                foreach (var btn in other_buttons)
                {
                    // others is lazy and compares hash codes rather than references. Each handler
                    // re-evaluates the group when it fires and excludes every button whose hash
                    // code equals this one's.
                    var others = other_buttons.Where(other => btn.GetHashCode() != other.GetHashCode());

                    btn.GroupName = group_name;
                    // Checking any button in a group unchecks every other button of that group.
                    // Handlers are added on each Format call.
                    btn.Checked += () =>
                    {
                        foreach (var other in others)
                        {
                            other.Uncheck();
                        }
                    };
                }
            }

            // Interactions are processed in ascending index order, so they reach When and Then
            // lists in that order.
            foreach (var interact in prog.interact_list.OrderBy(interact => interact.index))
            {
                // Attaching and assigning Execute come before the Event lookup below, which only
                // affects Event, Background and Content.
                interact.Format(prog);

                // The first event whose name and type both equal the interaction's on values is
                // used. Event stays null otherwise, which decides how the interaction counts for
                // Sensors and Acceptable.
                interact.Event = root.event_list.FirstOrDefault(find => interact.on.evt == find.name && interact.on.type == find.type);
                if (interact.todo.args.back_media_id is not null)
                {
                    // Media ids are compared through their string form, since back_media_id here
                    // is a string.
                    interact.Background = root.media_list.FirstOrDefault(media => media.id.ToString() == interact.todo.args.back_media_id);
                }

                // Content is provided only when both a sensor and an output are named.
                if (interact.todo.args.sensor is not null && interact.todo.args.output is not null)
                {
                    var sensor = o.Service<Sensor.IModel>();
                    interact.Content = () =>
                    {
                        // The sensor is read on every call. A string value is returned as-is,
                        // other objects are serialized, and null gives an empty string.
                        var obj = sensor.Get(interact.todo.args);

                        return obj switch
                        {
                            string str => str,
                            _ => obj?.Serialize2(JSON.Format) ?? string.Empty,
                        };
                    };
                }
            }

            // Sensors holds interactions from this program's When list and from each block's When
            // list that have a matched Event or listen for sensor input. It is deferred, so it
            // reflects these lists when enumerated.
            prog.Sensors = prog.When.Where(interact =>
                {
                    if (interact.Event is not null) return true;
                    else if (interact.on.evt == IProgram.Skd.Interaction.SensorInput) return true;
                    else return false;
                })
                .Concat(
                    prog.block_list
                    .SelectMany(block =>
                        block.When.Where(interact =>
                        {
                            if (interact.Event is not null) return true;
                            else if (interact.on.evt == IProgram.Skd.Interaction.SensorInput) return true;
                            else return false;
                        })
                    )
                );

            // Keys come from event conditions first, then from args of event-less sensor
            // interactions, then from ShowValue ones. DistinctBy keeps the first key per sensor
            // and output pair. If a condition and an args entry both name sensor t, output x, one
            // key survives, carrying the condition's Type.
            prog.Acceptable =
                prog.Sensors
                .Where(interact => interact.Event is not null)
                .SelectMany(interact =>
                    interact.Event.condition_list
                    .Select(condition => new Sensor.Key(sensor: condition.sensor, output: condition.output)
                    {
                        Type = condition.output_type_id,
                    })
                )
                .Concat(
                prog.Sensors
                .Where(interact => interact.Event is null)
                .Select(interact => interact.todo.args)
                .Select(args => new Sensor.Key(sensor: args.sensor ?? string.Empty, output: args.output ?? string.Empty))
                )
                .Concat(
                prog.Sensors
                .Where(interact => interact.todo.action == IProgram.Skd.Interaction.ShowValue)
                .Select(interact => interact.todo.args)
                .Select(args => new Sensor.Key(sensor: args.sensor ?? string.Empty, output: args.output ?? string.Empty))
                )
                .DistinctBy(item => string.Join('+', item.Sensor, item.Output));
        }

        /// <summary>Combine basic style with input style without changed the basic style.</summary>
        /// <param name="style">Input style.</param>
        /// <param name="root">Affected skd.</param>
        /// <param name="block">Affected block.</param>
        /// <param name="basic">Basic style.</param>
        /// <returns>Result button.</returns>
        public static IProgram.Skd.Button.Property Button(this IProgram.Skd.Style.Item style, IProgram.Skd root, IProgram.Skd.Block block, IProgram.Skd.Button.Property basic)
        {
            // u is built fresh from the style, so basic itself is not modified, though reference
            // fields such as Image end up shared with it.
            var u = style.Button(root, block);

            u.Image ??= basic.Image;
            u.Margin ??= basic.Margin;
            u.Padding ??= basic.Padding;
            u.ForeColor ??= basic.ForeColor;
            u.BackColor ??= basic.BackColor;
            u.Stretch ??= basic.Stretch;
            u.VerticalAlign ??= basic.VerticalAlign;
            u.HorizontalAlign ??= basic.HorizontalAlign;

            // If u has a font, it is layered over basic.Font field by field, with u winning.
            // u.Font is kept if basic has none, and basic.Font is used when u has none. Border
            // follows the same rule.
            u.Font = u.Font switch
            {
                not null => basic.Font?.Compose(u.Font) ?? u.Font,
                _ => basic.Font,
            };
            u.Border = u.Border switch
            {
                not null => basic.Border?.Compose(u.Border) ?? u.Border,
                _ => basic.Border,
            };
            return u;
        }

        /// <summary>Converting button style model to button model.</summary>
        /// <param name="style">Target style.</param>
        /// <param name="root">Affected skd.</param>
        /// <param name="block">Affected block.</param>
        /// <returns>Result button proerperty.</returns>
        public static IProgram.Skd.Button.Property Button(this IProgram.Skd.Style.Item style, IProgram.Skd root, IProgram.Skd.Block block)
        {
            // Text comes from the default language's normal text, else block.content. The font
            // layers the block's font, or the block itself, over the style's font, so block values
            // win. Style size 12 and bold true with block size 16 gives size 16, bold true.
            var u = new IProgram.Skd.Button.Property()
            {
                Text = block.extra_content?.default_lang?.normal ?? block.content,
                Style = style,
                Margin = new(style.margin),
                Padding = new(style.padding),
                Font = style.font_prop switch
                {
                    not null => style.font_prop.Compose(block.font_prop ?? block) ?? block.font_prop,
                    _ => block.font_prop,
                },
                ForeColor = style.fore_color,
                BackColor = style.back_color,
                Stretch = style.stretch,
                VerticalAlign = style.vertical_align,
                HorizontalAlign = style.horizontal_align,
                Border = style.border_prop,
            };
            // Without a media_id, Image stays unset. An unmatched id sets it to null.
            if (style.media_id != null)
            {
                u.Image = root.media_list.FirstOrDefault(media => media.id == style.media_id);
            }
            return u;
        }

        /// <summary>Converting button style model to button model.</summary>
        /// <param name="style">Target style.</param>
        /// <param name="root">Affected skd.</param>
        /// <param name="block">Affected block.</param>
        /// <returns>Result button.</returns>
        public static IProgram.Skd.Button Button(this IProgram.Skd.Style style, IProgram.Skd root, IProgram.Skd.Block block)
        {
            // The button starts checked when the block's default_style equals StylePressed.
            var u = new IProgram.Skd.Button()
            {
                IsChecked = block.default_style == IProgram.Skd.Button.StylePressed,
                Default = style.normal.Button(root, block),
            };
            if (style.pressed is not null)
            {
                // The pressed look is layered over Default, so any property it leaves null
                // inherits the normal look.
                u.Pressed = style.pressed.Button(root, block, u.Default);
                // Pressed text falls back to the default button's text when no pressed text
                // exists.
                u.Pressed.Text = block.extra_content?.default_lang?.pressed ?? u.Default.Text;
            }
            return u;
        }

        /// <summary>Combine Basic with other.</summary>
        /// <param name="basic">Basic border.</param>
        /// <param name="other">Other border.</param>
        /// <returns>Result border.</returns>
        public static IProgram.Skd.Style.Border Compose(this IProgram.Skd.Style.Border basic, IProgram.Skd.Style.Border other)
        {
            // Per field, other wins when set, else basic. Basic width 2 and radius 4 with other
            // width 5 gives width 5, radius 4. A new object is returned.
            return new()
            {
                color = other.color ?? basic.color,
                width = other.width != null ? other.width : basic.width,
                radius = other.radius != null ? other.radius : basic.radius,
            };
        }

        /// <summary>Combine Basic with other.</summary>
        /// <param name="basic">Basic font.</param>
        /// <param name="other">Other font.</param>
        /// <returns>Result font.</returns>
        public static IProgram.Skd.Font Compose(this IProgram.Skd.Font basic, IProgram.Skd.Font other)
        {
            // Same rule as Border: basic Arial size 10 bold with other size 14 gives Arial size 14
            // bold.
            return new()
            {
                font_name = other.font_name ?? basic.font_name,
                font_size = other.font_size != null ? other.font_size : basic.font_size,
                font_italic = other.font_italic != null ? other.font_italic : basic.font_italic,
                font_bold = other.font_bold != null ? other.font_bold : basic.font_bold,
                font_underline = other.font_underline != null ? other.font_underline : basic.font_underline,
            };
        }

        /// <summary>Get child.</summary>
        /// <param name="prog">Find in this program.</param>
        /// <param name="id">Id</param>
        /// <returns>Result child program.</returns>
        public static IProgram.Skd.Program? Child(this IProgram.Skd.Program prog, ulong id)
        {
            // Returns null when Children is null or no direct child has this id.
            return prog.Children?.FirstOrDefault(child => child.id == id);
        }

        /// <summary>Get self or child block.</summary>
        /// <param name="prog">Find in this program.</param>
        /// <param name="id">Id.</param>
        /// <returns>Result block.</returns>
        public static IProgram.Skd.Block? Block(this IProgram.Skd.Program prog, ulong id)
        {
            // Depth-first: the own block_list first, then each child in Children order. The first
            // match found is returned.
            var block = prog.block_list.FirstOrDefault(block => block.id == id);
            if (block is not null) return block;
            if (prog.Children is null) return null;

            foreach (var child in prog.Children)
            {
                var result =  child.Block(id);
                if (result is not null) return result;
            }
            return null;
        }

        /// <summary>Get buttons in the same group.</summary>
        /// <param name="prog">Find in this program.</param>
        /// <param name="group">Group name.</param>
        /// <returns>Result buttons.</returns>
        public static IEnumerable<IProgram.Skd.Button> Buttons(this IProgram.Skd.Program prog, string group)
        {
            // Only grouped blocks that already have a Button contribute, so blocks without a style
            // are skipped.
            return prog.Group(name: group).Select(block => block.Button).Where(btn => btn is not null).Cast<IProgram.Skd.Button>();
        }

        /// <summary>Get blocks in group.</summary>
        /// <param name="prog">Find in this program.</param>
        /// <param name="name">Group name.</param>
        /// <returns>Result blocks.</returns>
        public static IEnumerable<IProgram.Skd.Block> Group(this IProgram.Skd.Program prog, string name)
        {
            // Names are compared with string equality, so matching is case-sensitive. A null name
            // matches blocks whose group_name is null.
            var u = new List<IProgram.Skd.Block>();
            foreach (var block in prog.block_list)
            {
                if (block.group_name == name) u.Add(block);
            }
            return u;
        }

        /// <summary>Get all group names.</summary>
        /// <param name="prog">Find in this program.</param>
        /// <returns>Result group names.</returns>
        public static IEnumerable<string> Group(this IProgram.Skd.Program prog)
        {
            // The HashSet removes duplicate names, and null or empty names are skipped.
            var u = new HashSet<string>();
            foreach (var block in prog.block_list)
            {
                if (block.group_name is not null && block.group_name != string.Empty) u.Add(block.group_name);
            }
            return u;
        }
    }
}
