// The Unity host's part: boots the scenes, runs the player loop in real time, turns typed commands into clicks and keys,
// and prints the screen as text.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Kinectris.Example
{
    /// <summary>Runs the game and its typed commands.</summary>
    public sealed class Host
    {
        /// <summary>The real seconds of a frame: 60 frames a second.</summary>
        public const float FrameSeconds = 1f / 60f;

        /// <summary>
        /// The only writer Show's output goes to through Execute; parse errors and unknown commands
        /// go to Console.Error instead.
        /// </summary>
        private readonly TextWriter output;
        /// <summary>
        /// Multiplies the game time of every frame but not the real-time pacing in WaitUntil: with
        /// speed 2, each frame still takes about 1/60 s of wall time but advances the game by 1/30
        /// s.
        /// </summary>
        private readonly float speed;

        // A host that prints to output; speed scales the game's time against real time.
        private Host(TextWriter output, float speed)
        {
            this.output = output;
            this.speed = speed;
        }

        /// <summary>Resets the engine, registers the scenes and loads Boot, as the program does.</summary>
        public static Host Start(TextWriter output, float speed = 1f)
        {
            // The order is required: the engine is emptied first, then the three builders are
            // registered, and only then can Boot be loaded by name.
            Engine.Reset();
            Scenes.Register();
            // Names[0] is "Boot", whose builder creates the objects that outlive every scene.
            Engine.Boot(Scenes.Names[0]);
            return new Host(output, speed);
        }

        /// <summary>Runs one frame.</summary>
        public void Frame() => Engine.Frame(FrameSeconds * speed);

        /// <summary>Runs frames in real time for some seconds, or until the game quits.</summary>
        public void Wait(float seconds) => WaitUntil(() => false, seconds);

        /// <summary>Runs frames in real time until the condition holds (true) or the time is up (false).</summary>
        public bool WaitUntil(Func<bool> condition, float seconds)
        {
            // Measures real elapsed time, so the frame count can be compared against the wall
            // clock for pacing.
            Stopwatch clock = Stopwatch.StartNew();
            long frames = 0;
            // The condition is tested before each frame, so a condition that already holds returns
            // true without running any frame; a requested quit ends the loop early.
            while (!Engine.QuitRequested && clock.Elapsed.TotalSeconds < seconds)
            {
                if (condition())
                {
                    return true;
                }
                Frame();
                frames++;
                // How far the simulation is ahead of real time, in milliseconds: after 3 frames
                // the target is 50 ms, so with 20 ms elapsed it sleeps 30 ms; when behind, ahead
                // is zero or negative and frames run back to back to catch up.
                int ahead = (int)(frames * FrameSeconds * 1000 - clock.ElapsedMilliseconds);
                if (ahead > 0)
                {
                    Thread.Sleep(ahead);
                }
            }
            // Checked once more after time runs out or quit is requested, so a condition made true
            // by the last frame still reports true; with Wait's constant false this is always
            // false.
            return condition();
        }

        /// <summary>Runs one command; false once the game should end.</summary>
        public bool Execute(string line)
        {
            // Blank lines and lines starting with '#' are treated as comments: they return true
            // without running a frame.
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                return true;
            }
            // The verb is the first space-separated word, lower-cased; rest is the remainder,
            // trimmed, so "click Play at 10 20" gives verb "click" and rest "Play at 10 20".
            string verb = line.Split(' ')[0].ToLowerInvariant();
            string rest = line.Substring(verb.Length).Trim();
            try
            {
                switch (verb)
                {
                    // quit, show and wait return directly and skip the single frame that every
                    // other command runs at the end.
                    case "quit":
                        return false;
                    case "show":
                        output.Write(Show());
                        return true;
                    case "wait":
                        // Parsed with the invariant culture so "0.5" reads the same on any locale;
                        // the result is false if the game asked to quit during the wait.
                        Wait(float.Parse(rest, CultureInfo.InvariantCulture));
                        return !Engine.QuitRequested;
                    case "click":
                        Click(rest);
                        break;
                    case "type":
                        // "type Name: text" splits at the first colon, so the text may itself
                        // contain colons; with no colon, IndexOf returns -1 and the text becomes
                        // the whole of rest.
                        Named(rest.Split(':')[0]).GetComponent<TMP_InputField>().text = rest.Substring(rest.IndexOf(':') + 1).Trim();
                        break;
                    case "slide":
                        // "slide Name: value" sets the slider directly, which runs the
                        // onValueChanged listeners the scene builders added when the value
                        // changes.
                        Named(rest.Split(':')[0]).GetComponent<Slider>().value = float.Parse(rest.Substring(rest.IndexOf(':') + 1), CultureInfo.InvariantCulture);
                        break;
                    case "key":
                        // Key names are matched ignoring case, so "key escape" taps
                        // KeyCode.Escape; an unknown name makes Enum.Parse throw
                        // ArgumentException, which is printed as an input error.
                        UnityEngine.Input.TapKey(Enum.Parse<KeyCode>(rest, true));
                        break;
                    case "mouse":
                        // "mouse X Y" only moves the pointer; press, release and scroll then act
                        // at that position.
                        UnityEngine.Input.mousePosition = Point(rest);
                        break;
                    case "press":
                        // Button maps "left" and "right" to mouse buttons 0 and 1.
                        UnityEngine.Input.PressMouseButton(Button(rest));
                        break;
                    case "release":
                        UnityEngine.Input.ReleaseMouseButton(Button(rest));
                        break;
                    case "hover":
                    case "unhover":
                        // The pointer is moved onto the object first, so the pointer event and any
                        // code reading the mouse position agree.
                        GameObject target = Named(rest);
                        UnityEngine.Input.mousePosition = ScreenPosition(target);
                        PointerEventData data = new PointerEventData(null) { position = UnityEngine.Input.mousePosition };
                        // Hover works only on objects with an EventTrigger, such as the cells and
                        // the statistics scroll zone, whose enter and exit entries are added by
                        // Scenes.OnPointer.
                        EventTrigger trigger = target.GetComponent<EventTrigger>() ?? throw new ArgumentException($"{rest} has no pointer events");
                        if (verb == "hover")
                        {
                            trigger.OnPointerEnter(data);
                        }
                        else
                        {
                            trigger.OnPointerExit(data);
                        }
                        break;
                    case "scroll":
                        // "scroll N" sets only the vertical wheel delta, for example "scroll -1".
                        UnityEngine.Input.mouseScrollDelta = new Vector2(0, float.Parse(rest, CultureInfo.InvariantCulture));
                        break;
                    default:
                        // Unknown verbs throw ArgumentException so they are reported by the first
                        // catch, the same way as bad arguments.
                        throw new ArgumentException($"unknown command '{verb}'");
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException)
            {
                // Argument and format errors come from the typed line, so they are printed with
                // that line and the run goes on; exceptions derived from ArgumentException, such
                // as those from Enum.Parse, land here too.
                Console.Error.WriteLine($"{line}: {e.Message}");
            }
            catch (Exception e)
            {
                // Any other exception, for example one thrown by game code during a click, is
                // logged through Unity's log rather than printed as an input error.
                UnityEngine.Debug.LogException(e);
            }
            // Every command that reaches this point, including a failed one, runs one frame so the
            // game sees the input before the next command.
            Frame();
            return !Engine.QuitRequested;
        }

        // Clicks a button, toggle or cell, with the pointer on it or at the given screen point.
        private void Click(string rest)
        {
            // "click Cell 3 at 100 200" gives target "Cell 3" and point "100 200"; the +4 skips
            // the four characters of " at ", matched ignoring case.
            int at = rest.IndexOf(" at ", StringComparison.OrdinalIgnoreCase);
            GameObject target = Named(at < 0 ? rest : rest.Substring(0, at));
            UnityEngine.Input.mousePosition = at < 0 ? ScreenPosition(target) : Point(rest.Substring(at + 4));
            // Any component implementing IPointerClickHandler qualifies, such as a Button; its
            // OnPointerClick is called directly with the pointer position set above.
            IPointerClickHandler handler = target.GetComponent<IPointerClickHandler>() ?? throw new ArgumentException($"{target.name} cannot be clicked");
            handler.OnPointerClick(new PointerEventData(null) { position = UnityEngine.Input.mousePosition });
        }

        // An active object by name (exact, else ignoring case).
        private static GameObject Named(string name)
        {
            name = name.Trim();
            // FindObjectsByType returns only active objects by default, sorted by instance ID, so
            // when names repeat, the same object wins each time: the first exact match, else the
            // first match ignoring case.
            GameObject[] active = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.InstanceID).Select(t => t.gameObject).ToArray();
            return active.FirstOrDefault(o => o.name == name) ?? active.FirstOrDefault(o => string.Equals(o.name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"no active object named '{name}'");
        }

        // Where an object is on the screen: cells are in the world, the rest of the UI in screen pixels.
        private static Vector3 ScreenPosition(GameObject target) => target.GetComponent<Cell>() && Camera.main ? Camera.main.WorldToScreenPoint(target.transform.position) : target.transform.position;

        // "X Y" as a screen point.
        private static Vector3 Point(string text)
        {
            // Extra spaces between the numbers are ignored; with fewer than two numbers, indexing
            // parts throws IndexOutOfRangeException, which Execute logs through its second catch
            // rather than printing.
            string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return new Vector3(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture), 0);
        }

        // "left" or "right" as a mouse button.
        private static int Button(string name) => name.Trim().ToLowerInvariant() switch
        {
            "left" => 0,
            "right" => 1,
            _ => throw new ArgumentException($"unknown mouse button '{name}'"),
        };

        /// <summary>What a player would see: the open menus and panels, the texts, buttons, toggles, sliders, scroll bars, and the board.</summary>
        public string Show()
        {
            // Sections are written in a fixed order: scene name, loading screen, menus,
            // background, side panel, board, texts, buttons, controls and cursor.
            StringBuilder screen = new StringBuilder();
            // The same active, instance-ordered list as Named, so lines come out in a stable order
            // from one call to the next.
            GameObject[] active = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.InstanceID).Select(t => t.gameObject).ToArray();
            screen.AppendLine($"== {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name} ==");
            LoadingScreen loading = LoadingScreen.Singleton;
            // The loading screen counts as visible when its first child, the "Loading Blocks"
            // object from the Boot builder, is active itself.
            if (loading && loading.transform.childCount > 0 && loading.transform.GetChild(0).gameObject.activeSelf)
            {
                screen.AppendLine("[loading screen]");
            }
            // A Menu whose RectTransform has zero size is treated as closed, so only menus with a
            // nonzero size are listed.
            screen.AppendLine("Menus: " + string.Join(", ", active.Where(o => o.GetComponent<Menu>() && o.transform is RectTransform r && r.sizeDelta != Vector2.zero).Select(o => o.name)));
            // Counts only active background counters that report being on screen; the line is
            // omitted when there are none.
            int falling = UnityEngine.Object.FindObjectsByType<BackgroundCounter>(FindObjectsSortMode.None).Count(c => c.IsOnScreen);
            if (falling > 0)
            {
                screen.AppendLine($"Background: {falling} counters falling");
            }
            Animator sidePanel = GameObject.FindGameObjectWithTag("Side Panel")?.GetComponent<Animator>();
            if (sidePanel)
            {
                // Reads the side panel animator's "Open" bool, not the panel's size or position.
                screen.AppendLine("Side panel: " + (sidePanel.GetBool("Open") ? "open" : "closed"));
            }
            GameManager gameManager = UnityEngine.Object.FindAnyObjectByType<GameManager>();
            // The board appears only once a GameManager exists and its Cells array is set, which
            // happens in the Kinectris scene.
            if (gameManager && gameManager.Cells is not null)
            {
                screen.Append(Board(gameManager));
            }
            foreach (GameObject o in active)
            {
                // TextMeshPro text is preferred, with legacy Text as the fallback (the player
                // scores use Text); objects with empty text are skipped.
                string text = o.GetComponent<TMP_Text>()?.text ?? o.GetComponent<Text>()?.text;
                if (!string.IsNullOrEmpty(text))
                {
                    Graphic graphic = o.GetComponent<Graphic>();
                    // White prints no suffix and yellow prints " (yellow)"; any other colour
                    // prints its RGBA values.
                    string colour = graphic.color == Color.white ? "" : graphic.color == Color.yellow ? " (yellow)" : $" ({graphic.color})";
                    screen.AppendLine($"  {o.name}: {text}{colour}");
                }
            }
            // Cells are Buttons too, but they are left out here because the board already shows
            // them.
            screen.AppendLine("Buttons: " + string.Join(", ", active.Where(o => o.GetComponent<UnityEngine.UI.Button>() && !o.GetComponent<Cell>()).Select(ButtonText)));
            foreach (GameObject o in active)
            {
                // The checks are independent, so one object can print several lines, for example a
                // toggle that also has a slider.
                if (o.GetComponent<Toggle>() is Toggle toggle)
                {
                    screen.AppendLine($"  [{(toggle.isOn ? "x" : " ")}] {o.name}");
                }
                if (o.GetComponent<Slider>() is Slider slider)
                {
                    screen.AppendLine($"  {o.name} slider: {slider.value}");
                }
                if (o.GetComponent<Scrollbar>() is Scrollbar scrollbar)
                {
                    screen.AppendLine($"  {o.name} scrollbar: {scrollbar.value}");
                }
                if (o.GetComponent<TMP_InputField>() is TMP_InputField field)
                {
                    screen.AppendLine($"  {o.name} field: \"{field.text}\"");
                }
                // Only enabled Images on objects whose names end in " Icon" count: black reads as
                // dark and any other colour as lit, followed by the sprite name if there is one.
                if (o.name.EndsWith(" Icon") && o.GetComponent<Image>() is Image icon && icon.enabled)
                {
                    screen.AppendLine($"  {o.name}: {(icon.color == Color.black ? "dark" : "lit")}{(icon.sprite ? " " + icon.sprite.name : "")}");
                }
            }
            if (gameManager)
            {
                // The cursor line is printed only when a GameManager exists, so it appears only
                // during a match.
                screen.AppendLine("Cursor: " + (Cursor.Texture ? Cursor.Texture.name : "default"));
            }
            return screen.ToString();
        }

        // A button's name, with its sprite when it shows a tick, and whether it can be clicked.
        private static string ButtonText(GameObject o)
        {
            UnityEngine.UI.Button button = o.GetComponent<UnityEngine.UI.Button>();
            // "(on)" marks a button whose image sprite is named "Tick", which is how the mutator
            // toggles show that they are on.
            string sprite = button.image && button.image.sprite && button.image.sprite.name == "Tick" ? " (on)" : "";
            return o.name + sprite + (button.interactable ? "" : " (disabled)");
        }

        // The board as rows of characters, with the playable cells beside it.
        private static string Board(GameManager gameManager)
        {
            // Seven columns, so the scene's 42 cells make 6 rows; cell 17 is row 2, column 3.
            StringBuilder board = new StringBuilder("Board (cell index = row * 7 + column):      playable\n");
            int columns = 7;
            List<string> highlighted = new List<string>(), tethers = new List<string>();
            // The row loop runs while a row's first index is inside the array, and the inner bound
            // cuts a partial last row short, so any cell count prints.
            for (int row = 0; row * columns < gameManager.Cells.Length; row++)
            {
                StringBuilder cells = new StringBuilder(), playable = new StringBuilder();
                for (int column = 0; column < columns && row * columns + column < gameManager.Cells.Length; column++)
                {
                    Cell cell = gameManager.Cells[row * columns + column];
                    cells.Append(Symbol(cell.Counter)).Append(' ');
                    UnityEngine.UI.Button button = cell.GetComponent<UnityEngine.UI.Button>();
                    // A cell is playable ('o') only when its button is interactable and its image
                    // is plain white; every other cell prints '.'.
                    playable.Append(button.interactable && cell.GetComponent<Image>().color == Color.white ? 'o' : '.').Append(' ');
                    if (cell.Counter && cell.Counter.IsScoring.Value)
                    {
                        highlighted.Add(cell.Index.ToString());
                    }
                    if (cell.Counter && cell.Counter.LineRenderer && cell.Counter.LineRenderer.positionCount > 0)
                    {
                        // Each tether prints as the origin and connected cell indexes, such as
                        // "10-17"; a counter without a tile prints an empty index.
                        tethers.AddRange(cell.Counter.Tethers.Select(t => $"{t.originCounter.ParentTile?.Index}-{t.connectedCounter.ParentTile?.Index}"));
                    }
                }
                // Each row is labelled with its first cell index, right-aligned to width 2, so the
                // third row reads " 14 | ...".
                board.AppendLine($"  {row * columns,2} | {cells}   {playable}");
            }
            if (highlighted.Count > 0)
            {
                board.AppendLine("Highlighted: " + string.Join(", ", highlighted));
            }
            if (tethers.Count > 0)
            {
                board.AppendLine("Tethers drawn: " + string.Join(", ", tethers));
            }
            // Counts only the direct children of the Canvas-tagged object whose names start with
            // "Tile Border", and 0 when there is no canvas.
            int borders = GameObject.FindGameObjectWithTag("Canvas")?.transform.Cast<Transform>().Count(t => t.name.StartsWith("Tile Border")) ?? 0;
            if (borders > 0)
            {
                board.AppendLine($"Group borders: {borders} pieces");
            }
            return board.ToString();
        }

        // A counter as a character: X and O (lower case once greyed), G, B and F for power-ups, # for blocks, . for empty.
        private static char Symbol(Counter counter)
        {
            // Unity's bool conversion is false both for null and for destroyed counters, so both
            // print as empty.
            if (!counter)
            {
                return '.';
            }
            // Tags are tested in this order; any counter with another tag, such as the floating
            // block, prints '#'.
            char symbol = counter.CompareTag("Cross") ? 'X' : counter.CompareTag("Circle") ? 'O' : counter.CompareTag("BridgeGap") ? 'G' : counter.CompareTag("Bomb") ? 'B' : counter.CompareTag("Fling") ? 'F' : '#';
            // Only player counters that are no longer active are lower-cased, so a greyed cross
            // prints 'x' while power-ups and blocks keep their case.
            return counter.CounterType == Counter.CounterTypes.Player && !counter.IsActive.Value ? char.ToLowerInvariant(symbol) : symbol;
        }
    }
}
