// The scenes that Unity would load, built in code: each builder creates the objects that the scripts look up and sets the
// serialized fields that they read, and wires the buttons, sliders, toggles and pointer events as the scenes would.
// Missing art is a blank placeholder: a named, empty sprite or texture.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MutatorNamespace;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Kinectris.Example
{
    /// <summary>Builds the Boot, Main Menu and Kinectris scenes.</summary>
    public static class Scenes
    {
        /// <summary>The scenes in build order.</summary>
        public static readonly string[] Names = { "Boot", "Main Menu", "Kinectris" };

        /// <summary>Registers the three scenes' builders with the engine.</summary>
        public static void Register()
        {
            // Each name is registered with its build index, so the order of Names is the build
            // order and Names[0] is the scene the host boots.
            Engine.RegisterScene(Names[0], 0, BuildBoot);
            Engine.RegisterScene(Names[1], 1, BuildMainMenu);
            Engine.RegisterScene(Names[2], 2, BuildKinectris);
        }

        // Boot: the objects that outlive every scene, and the manager that loads the main menu once they stand.
        private static void BuildBoot()
        {
            // The NetworkObject is added when the GameObject is created, before the
            // MatchmakingSystem component is added.
            GameObject matchmaking = new GameObject("MatchmakingSystem", typeof(NetworkObject));
            MatchmakingSystem matchmakingSystem = matchmaking.AddComponent<MatchmakingSystem>();
            // Set matches field names exactly through reflection, so a renamed field makes scene
            // building throw MissingFieldException.
            Set(matchmakingSystem, "mainMenuScene", "Main Menu");
            Set(matchmakingSystem, "gameplayScene", "Kinectris");

            new GameObject("GameLobby").AddComponent<GameLobby>();

            // A full-screen root, 1920 by 1080 centred at (960, 540), holds an overlay panel that
            // carries the message text and the close button.
            ErrorMessage errorMessage = Ui("ErrorMessage", null, new Vector2(960, 540), new Vector2(1920, 1080)).AddComponent<ErrorMessage>();
            GameObject overlay = Ui("Error Overlay", errorMessage.transform, new Vector2(960, 540), new Vector2(800, 300), typeof(Image));
            Set(errorMessage, "errorMessageOverlay", overlay);
            Set(errorMessage, "errorMessageText", Label("Error Message Text", overlay.transform, ""));
            Button("Close Error", overlay.transform, errorMessage.CloseMessage);

            // The manager, its transport and the singleton controller all sit on one object, added
            // together at creation.
            new GameObject("NetworkManager", typeof(NetworkManager), typeof(UnityTransport), typeof(NetworkManagerSingletonController));

            LoadingScreen loadingScreen = Ui("LoadingScreen", null, new Vector2(960, 540), new Vector2(1920, 1080)).AddComponent<LoadingScreen>();
            // Created as the loading screen's first child, which is the child Host.Show checks to
            // decide whether the loading screen is visible.
            GameObject blocks = Ui("Loading Blocks", loadingScreen.transform, new Vector2(960, 540), new Vector2(1920, 1080));
            Set(loadingScreen, "loadingScreen", blocks);
            Sprite[] loadingImages = { Blank("Loading Cross"), Blank("Loading Circle") };
            // Four blocks, each 480 wide, span the 1920-pixel width with centres at 240, 720, 1200
            // and 1680; each starts with zero height, and its extension child is placed at y 1080
            // with a height of 1080.
            for (int i = 0; i < 4; i++)
            {
                LoadingBlock block = Ui($"Loading Block {i + 1}", blocks.transform, new Vector2(240 + 480 * i, 0), new Vector2(480, 0)).AddComponent<LoadingBlock>();
                GameObject extension = Ui("Extension", block.transform, new Vector2(240 + 480 * i, 1080), new Vector2(480, 1080), typeof(Image));
                Set(block, "moveSpeed", 1500);
                Set(block, "extension", (RectTransform)extension.transform);
                // All four blocks share one array of two loading sprites.
                Set(block, "loadingImages", loadingImages);
                Set(block, "loadingImage", Ui("Loading Image", extension.transform, new Vector2(240 + 480 * i, 540), new Vector2(200, 200), typeof(Image)).GetComponent<Image>());
            }

            // Added last, so every object above already exists when the manager is created.
            new GameObject("SingletonManager").AddComponent<SingletonManager>();
        }

        // Main Menu: the main, play, lobby, options and pause menus, and the falling background counters.
        private static void BuildMainMenu()
        {
            MainMenuBackground background = Ui("MainMenuBackground", null, new Vector2(960, 540), new Vector2(1920, 1080)).AddComponent<MainMenuBackground>();
            // The background counter is a prefab, not a live object, and gets a 100 by 100 blank
            // sprite.
            GameObject backgroundCounter = Engine.NewPrefab("BackgroundCounter", typeof(RectTransform), typeof(Image));
            backgroundCounter.GetComponent<Image>().sprite = Blank("Background Counter", 100, 100);
            backgroundCounter.AddComponent<BackgroundCounter>();
            Set(background, "backgroundCounter", backgroundCounter);
            // Two player sprites and three power-up sprites, in the same order as the counters
            // Host.Symbol knows: cross, circle, bridge gap, bomb, fling.
            Set(background, "playerCounterSprites", new[] { Blank("Cross"), Blank("Circle") });
            Set(background, "powerUpCounterSprites", new[] { Blank("Bridge Gap"), Blank("Bomb"), Blank("Fling") });

            MainMenu mainMenu = Ui("MainMenu", null, new Vector2(960, 540), new Vector2(600, 800)).AddComponent<MainMenu>();
            PlayMenu playMenu = Ui("PlayMenu", null, new Vector2(960, 540), new Vector2(600, 800)).AddComponent<PlayMenu>();
            LobbyMenu lobbyMenu = Ui("LobbyMenu", null, new Vector2(960, 540), new Vector2(1200, 900)).AddComponent<LobbyMenu>();
            // The links run both ways: main to play to lobby through subMenu, and back through
            // parentMenu.
            Set(mainMenu, "subMenu", playMenu);
            Set(mainMenu, "defaultCursor", new Texture2D(32, 32) { name = "Default Cursor" });
            Set(playMenu, "parentMenu", mainMenu);
            Set(playMenu, "subMenu", lobbyMenu);
            Set(lobbyMenu, "parentMenu", playMenu);
            // Only the main menu starts active; the play and lobby menus are hidden until opened.
            playMenu.gameObject.SetActive(false);
            lobbyMenu.gameObject.SetActive(false);

            (PauseMenu pauseMenu, OptionsMenu optionsMenu) = BuildPauseAndOptions(null);
            Button("Play", mainMenu.transform, mainMenu.OnPlay);
            Button("Options", mainMenu.transform, pauseMenu.TogglePause);
            Button("Quit", mainMenu.transform, mainMenu.OnQuit);
            Button("Play Local", playMenu.transform, playMenu.OnPlayLocal);
            Button("Play Online", playMenu.transform, playMenu.OnPlayOnline);
            Button("Back", playMenu.transform, playMenu.Close);
            BuildLobbyMenu(lobbyMenu);
        }

        // The lobby menu with every field that it reads, and its buttons.
        private static void BuildLobbyMenu(LobbyMenu lobbyMenu)
        {
            Transform root = lobbyMenu.transform;
            // The search bar at the top holds the lobby name field and the Create and Search
            // buttons.
            GameObject searchBar = Ui("Search Bar Area", root, new Vector2(960, 900), new Vector2(1200, 100));
            Set(lobbyMenu, "searchBarArea", searchBar);
            Set(lobbyMenu, "lobbyTextInputField", Input("Lobby Name", searchBar.transform));
            Button("Create", searchBar.transform, lobbyMenu.OnCreateLobby);
            // Button returns the Button component, so the field must accept that type;
            // FieldInfo.SetValue throws ArgumentException when the value does not fit the field.
            Set(lobbyMenu, "searchButton", Button("Search", searchBar.transform, lobbyMenu.OnSearch));

            GameObject hostArea = Ui("Host Settings Area", root, new Vector2(960, 600), new Vector2(1200, 400));
            GameObject hostSettings = Ui("Host Settings", hostArea.transform, new Vector2(960, 600), new Vector2(1200, 400));
            Set(lobbyMenu, "hostSettingsArea", hostArea);
            Set(lobbyMenu, "hostSettings", hostSettings);
            Set(lobbyMenu, "lobbyNameSetting", Label("Lobby Name Setting", hostSettings.transform, ""));
            Set(lobbyMenu, "hostPasswordInputField", Input("Host Password", hostSettings.transform));
            Set(lobbyMenu, "confirmCreateLobbyButton", Button("Confirm Hosting", hostSettings.transform, lobbyMenu.OnConfirmHostingLobby));
            Button("Cancel Hosting", hostSettings.transform, lobbyMenu.OnCancelHostingLobby);
            // The host settings area stays hidden until a lobby is being created.
            hostArea.SetActive(false);
            // Message objects start inactive and are shown while creating, searching or joining.
            Set(lobbyMenu, "hostingLobbyMessage", Message("Hosting Lobby Message", root, "Creating the lobby..."));

            GameObject results = Ui("Search Results Area", root, new Vector2(960, 500), new Vector2(1200, 500));
            Set(lobbyMenu, "lobbySearchResultsArea", results);
            Set(lobbyMenu, "searchingMessage", Message("Searching Message", root, "Searching..."));
            Set(lobbyMenu, "searchResultsMessage", Label("Search Results Message", results.transform, ""));
            // Index 0 is the unlocked sprite and index 1 the locked one.
            Sprite[] lockIcons = { Blank("Unlocked"), Blank("Locked") };
            Set(lobbyMenu, "passwordProtectedIcons", lockIcons);
            // Three result rows; the rows, names, lock icons, player counts and ids are parallel
            // arrays indexed by row.
            GameObject[] rows = new GameObject[3];
            TextMeshProUGUI[] names = new TextMeshProUGUI[3], counts = new TextMeshProUGUI[3], ids = new TextMeshProUGUI[3];
            Image[] locks = new Image[3];
            for (int i = 0; i < 3; i++)
            {
                // Each iteration declares a new id, so each row's lambda captures its own
                // variable; it is assigned below before any click can happen, so clicking row i
                // passes row i's Id label.
                TextMeshProUGUI id = null;
                rows[i] = Button($"Lobby Result {i + 1}", results.transform, () => lobbyMenu.OnSelectLobby(id)).gameObject;
                names[i] = Label($"Lobby Result {i + 1} Name", rows[i].transform, "");
                locks[i] = Ui($"Lobby Result {i + 1} Lock Icon", rows[i].transform, Vector2.zero, new Vector2(40, 40), typeof(Image)).GetComponent<Image>();
                counts[i] = Label($"Lobby Result {i + 1} Players", rows[i].transform, "");
                ids[i] = id = Label($"Lobby Result {i + 1} Id", rows[i].transform, "");
                // Rows start hidden until a search fills them.
                rows[i].SetActive(false);
            }
            Set(lobbyMenu, "lobbySearchResults", rows);
            Set(lobbyMenu, "lobbySearchResultName", names);
            Set(lobbyMenu, "lobbySearchResultLockedIcon", locks);
            Set(lobbyMenu, "lobbySearchResultPlayerCount", counts);
            Set(lobbyMenu, "lobbySearchResultId", ids);
            TMP_InputField joinPassword = Input("Join Password", results.transform);
            Set(lobbyMenu, "joinPasswordInputField", joinPassword);
            GameObject join = Button("Join", results.transform, lobbyMenu.OnJoin).gameObject;
            Set(lobbyMenu, "joinButton", join);
            // The join password field, the Join button and the whole results area start hidden.
            joinPassword.gameObject.SetActive(false);
            join.SetActive(false);
            results.SetActive(false);
            Set(lobbyMenu, "joiningLobbyMessage", Message("Joining Lobby Message", root, "Joining the lobby..."));

            GameObject details = Ui("Lobby Details", root, new Vector2(960, 500), new Vector2(1200, 500));
            Set(lobbyMenu, "lobbyDetails", details);
            Set(lobbyMenu, "connectedLobbyName", Label("Connected Lobby Name", details.transform, ""));
            Set(lobbyMenu, "connectedLobbyPassword", Label("Connected Lobby Password", details.transform, ""));
            // Two player slots, each with a name, a ready toggle and an icon, again as parallel
            // arrays.
            GameObject[] players = new GameObject[2];
            TextMeshProUGUI[] playerNames = new TextMeshProUGUI[2];
            Toggle[] ready = new Toggle[2];
            Image[] icons = new Image[2];
            for (int i = 0; i < 2; i++)
            {
                players[i] = Ui($"Player {i + 1} Details", details.transform, Vector2.zero, new Vector2(500, 100));
                playerNames[i] = Label($"Player {i + 1} Name", players[i].transform, "Player");
                ready[i] = Ui($"Player {i + 1} Ready", players[i].transform, Vector2.zero, new Vector2(40, 40), typeof(Image), typeof(Toggle)).GetComponent<Toggle>();
                // The ready toggles only display state; readiness is changed through the Ready
                // button.
                ready[i].interactable = false;
                icons[i] = Ui($"Player {i + 1} Icon", players[i].transform, Vector2.zero, new Vector2(80, 80), typeof(Image)).GetComponent<Image>();
                players[i].SetActive(false);
            }
            Set(lobbyMenu, "playerDetails", players);
            Set(lobbyMenu, "playerNames", playerNames);
            Set(lobbyMenu, "readyStateToggleButtons", ready);
            Set(lobbyMenu, "playerIcons", icons);
            // Two sprites, for the host and for the joiner.
            Set(lobbyMenu, "selectablePlayerIcons", new[] { Blank("Host Icon"), Blank("Joiner Icon") });
            Button("Ready", details.transform, lobbyMenu.OnReady);
            Button("Leave", details.transform, lobbyMenu.OnLeave);
            details.SetActive(false);
        }

        // The pause menu and its options menu: the SFX slider and its text, opened and closed by buttons.
        private static (PauseMenu, OptionsMenu) BuildPauseAndOptions(Transform parent)
        {
            // Created with zero size, so Host.Show does not list it among the menus until its size
            // changes.
            PauseMenu pauseMenu = Ui("PauseMenu", parent, new Vector2(960, 540), new Vector2(0, 0)).AddComponent<PauseMenu>();
            OptionsMenu optionsMenu = Ui("OptionsMenu", parent, new Vector2(960, 540), new Vector2(800, 600)).AddComponent<OptionsMenu>();
            Set(pauseMenu, "subMenu", optionsMenu);
            // The SFX slider runs from 0 to 100 in whole steps and starts at 100, matching the
            // "100" text below.
            Slider slider = Ui("SFX Volume", optionsMenu.transform, new Vector2(960, 540), new Vector2(400, 40), typeof(Slider)).GetComponent<Slider>();
            slider.maxValue = 100;
            slider.wholeNumbers = true;
            slider.value = 100;
            // The listener is added after the initial value is set, so setting 100 does not call
            // SFXVolumeChanged; the menu reads the slider itself, so the passed value is ignored.
            slider.onValueChanged.AddListener(_ => optionsMenu.SFXVolumeChanged());
            Set(optionsMenu, "sfxVolumeSlider", slider);
            Set(optionsMenu, "sfxVolumeText", Label("SFX Volume Value", optionsMenu.transform, "100"));
            Button("Close Options", optionsMenu.transform, pauseMenu.TogglePause);
            optionsMenu.gameObject.SetActive(false);
            return (pauseMenu, optionsMenu);
        }

        // Kinectris: the match.
        private static void BuildKinectris()
        {
            // Tagged MainCamera so that Camera.main finds it; Host.ScreenPosition uses it to turn
            // cell positions into screen points.
            GameObject camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            camera.transform.position = new Vector3(0, 0, -10);

            GameObject managerObject = new GameObject("GameManager", typeof(NetworkObject)) { tag = "Game Manager" };
            GameManager gameManager = managerObject.AddComponent<GameManager>();
            Solutions solutions = managerObject.AddComponent<Solutions>();

            // The main UI canvas carries the EventSystem and the raycaster; the tags are how other
            // code and Host.Show find these objects.
            GameObject canvas = Ui("Canvas", null, new Vector2(960, 540), new Vector2(1920, 1080), typeof(Canvas), typeof(EventSystem), typeof(GraphicRaycaster));
            canvas.tag = "Canvas";
            // A separate zero-size canvas holds the tile grid, which is measured in world units
            // rather than pixels.
            GameObject gameplayCanvas = Ui("Gameplay Canvas", null, Vector2.zero, Vector2.zero, typeof(Canvas));
            gameplayCanvas.tag = "Gameplay Canvas";

            // Seven columns of 1 by 1 cells; the 42 cells below fill 6 rows, matching the grid's 7
            // by 6 size.
            GameObject tileGridObject = Ui("Tile Grid", gameplayCanvas.transform, new Vector2(-3, 2.5f), new Vector2(7, 6), typeof(GridLayoutGroup), typeof(Animator));
            tileGridObject.tag = "Tile Grid";
            GridLayoutGroup grid = tileGridObject.GetComponent<GridLayoutGroup>();
            grid.constraintCount = 7;
            grid.cellSize = new Vector2(1, 1);
            TileGrid tileGrid = tileGridObject.AddComponent<TileGrid>();
            // The animator's "Open" event calls the grid's AnimationFinished.
            tileGridObject.GetComponent<Animator>().AttachEvent("Open", tileGrid.AnimationFinished);
            // Four box colliders around the board: walls at x -4 and 4, 8 high, and floor and
            // ceiling at y -3.5 and 3.5, 9 wide; they have no parent.
            foreach (var (name, position, size) in new[] { ("Left Wall", new Vector2(-4, 0), new Vector2(1, 8)), ("Right Wall", new Vector2(4, 0), new Vector2(1, 8)), ("Floor", new Vector2(0, -3.5f), new Vector2(9, 1)), ("Ceiling", new Vector2(0, 3.5f), new Vector2(9, 1)) })
            {
                GameObject wall = new GameObject(name, typeof(BoxCollider2D));
                wall.transform.position = position;
                wall.GetComponent<BoxCollider2D>().size = size;
            }

            // One tile sprite and one tick sprite are shared by every mutator toggle;
            // Host.ButtonText shows "(on)" when a toggle's sprite is the one named "Tick".
            Sprite tileSprite = Blank("Tile"), tickSprite = Blank("Tick");
            GameObject sidePanel = Ui("Side Panel", canvas.transform, new Vector2(1700, 540), new Vector2(400, 1080), typeof(Animator));
            sidePanel.tag = "Side Panel";
            SidePanelMenuButtons sideButtons = sidePanel.AddComponent<SidePanelMenuButtons>();
            GameObject restart = Button("Restart", sidePanel.transform, sideButtons.OnResetGame).gameObject;
            Button("Main Menu", sidePanel.transform, sideButtons.OnLoadMainMenu);
            Button("Quit", sidePanel.transform, sideButtons.OnQuitGame);
            TextMeshProUGUI scoreToWin = Label("Score To Win", sidePanel.transform, "Score to Win: ");
            TextMeshProUGUI maximumTurns = Label("Maximum Turns", sidePanel.transform, "Maximum Turns: ");
            // These labels are tagged so they can be found by tag rather than by a field.
            Label("Current Turn Number", sidePanel.transform, "1").tag = "Current Turn Number";
            Label("Tile Coordinates", sidePanel.transform, "").tag = "Tile Coordinates";
            // The five property labels are stored in this order and assigned to the GameManager by
            // index below (name, type, weight, owner, tethered); they start hidden.
            TextMeshProUGUI[] properties = new[] { "Name", "Type", "Weight", "Owner", "Tethered" }.Select(p => Label("Counter " + p, sidePanel.transform, p)).ToArray();
            foreach (TextMeshProUGUI property in properties)
            {
                property.gameObject.SetActive(false);
            }

            MutatorManager mutatorManager = new GameObject("MutatorManager") { tag = "Mutator Manager" }.AddComponent<MutatorManager>();

            // Created with zero size, like the pause menu.
            GameOverMenu gameOverMenu = Ui("Game Over Menu", canvas.transform, new Vector2(960, 540), new Vector2(0, 0)).AddComponent<GameOverMenu>();
            // The statistics panel stays active until the end of this method, so its value texts
            // exist while the rest of the scene is built.
            GameObject statisticsPanel = BuildStatistics(gameOverMenu);

            // Player indexes 0 and 1, with red for Cross and a blue for Circle.
            Player cross = BuildPlayer("Cross", 0, Color.red, sidePanel.transform, gameOverMenu);
            Player circle = BuildPlayer("Circle", 1, new Color(0.0f, 0.5f, 1.0f), sidePanel.transform, gameOverMenu);

            // This squash effect is shared by the floating block and the power-up counters; each
            // player counter gets its own.
            GameObject squash = Effect("Squash Effect");
            // Floating blocks are obstacles with mass 0.5 and strong gravity.
            GameObject block = CounterPrefab(typeof(Counter), "Floating Block", "Floating Block", Counter.CounterTypes.Obstacle, 0.5f, GravityMutator.GravityStrengths.Strong, squash);
            FloatingBlocksMutator floatingBlocks = MutatorObject<FloatingBlocksMutator>("Floating Blocks", "FloatingBlocksMutator", "Floating Block", sidePanel.transform, tileSprite, tickSprite);
            Set(floatingBlocks, "floatingBlockPrefab", block);
            // The spawn percentage slider runs from 0 to 100 and starts at 10.
            Set(floatingBlocks, "spawnPercentageSlider", MutatorSlider("Floating Blocks Spawn Percentage", sidePanel.transform, 0, 100, 10, () => floatingBlocks.SetSpawnPercentage()));

            // Field names are passed as strings so one helper can fill the differently named
            // prefab and icon fields of each power-up.
            BridgeGapMutator bridgeGap = PowerUpMutator<BridgeGapMutator>("Bridge Gap", "BridgeGapMutator", "BridgeGap", sidePanel.transform, tileSprite, tickSprite, squash, "bridgeGapPrefab", "crossesBridgeGapImage", "circlesBridgeGapImage");
            Set(bridgeGap, "spawnPercentageSlider", MutatorSlider("Bridge Gap Spawn Percentage", sidePanel.transform, 0, 100, 5, () => bridgeGap.SetSpawnPercentage()));
            BombMutator bomb = PowerUpMutator<BombMutator>("Bomb", "BombMutator", "Bomb", sidePanel.transform, tileSprite, tickSprite, squash, "bombCounterPrefab", "crossesBombImage", "circlesBombImage");
            // The gravity mutator has no counter tag, and its slider runs from 0 to 1 in whole
            // steps, so only 0 and 1 are possible.
            GravityMutator gravity = MutatorObject<GravityMutator>("Gravity", "GravityMutator", "", sidePanel.transform, tileSprite, tickSprite);
            Set(gravity, "gravityStrengthSlider", MutatorSlider("Gravity Strength", sidePanel.transform, 0, 1, 0, () => gravity.SetGravityStrength()));
            FlingMutator fling = PowerUpMutator<FlingMutator>("Fling", "FlingMutator", "Fling", sidePanel.transform, tileSprite, tickSprite, squash, "flingCounterPrefab", "crossesFlingImage", "circlesFlingImage");
            Button("Regenerate", sidePanel.transform, mutatorManager.OnRegenerateMutators);

            new GameObject("Timeline", typeof(Timeline)) { tag = "Timeline" };

            CursorScript cursorScript = Ui("Cursor Helper", canvas.transform, Vector2.zero, new Vector2(40, 40)).AddComponent<CursorScript>();
            cursorScript.gameObject.tag = "Cursor Helper Icon";
            Set(cursorScript, "defaultCursor", new Texture2D(32, 32) { name = "Default Cursor" });
            Set(cursorScript, "cursorHelperIcon", Ui("Cursor Helper Icon", cursorScript.transform, Vector2.zero, new Vector2(40, 40), typeof(Image)).GetComponent<Image>());

            SelectionWheel wheel = Ui("SelectionWheel", canvas.transform, new Vector2(960, 540), new Vector2(300, 300)).AddComponent<SelectionWheel>();
            Set(wheel, "backImage", Ui("Selection Wheel Back", wheel.transform, new Vector2(960, 540), new Vector2(60, 60), typeof(Image)).GetComponent<Image>());
            // The wheel offsets are indexed by each power-up's PowerUpIndex, so those indexes must
            // be 0 to 2; they are points 100 pixels from the centre at 90, 210 and 330 degrees,
            // where 100 times cos 30° is about 87.
            IInteractiveMutator[] powerUps = { bridgeGap, bomb, fling };
            Vector2[] offsets = { new Vector2(0, 100), new Vector2(-87, -50), new Vector2(87, -50) };
            foreach (IInteractiveMutator powerUp in powerUps)
            {
                string name = ((Mutator)powerUp).Name;
                GameObject option = Ui(name + " Option", wheel.transform, new Vector2(960, 540) + offsets[powerUp.PowerUpIndex], new Vector2(80, 80), typeof(Image), typeof(Button));
                // Each option is tagged with its power-up name plus " Selection Wheel Icon".
                option.tag = name + " Selection Wheel Icon";
                SelectionWheelOption wheelOption = option.AddComponent<SelectionWheelOption>();
                Set(wheelOption, "optionName", name);
                Set(wheelOption, "optionIndex", powerUp.PowerUpIndex);
                Set(wheelOption, "icon", option.GetComponent<Image>());
                Set(wheelOption, "button", option.GetComponent<Button>());
            }

            // Host.Show counts the Canvas children whose names start with "Tile Border".
            GameObject tileBorder = Engine.NewPrefab("Tile Border", typeof(RectTransform), typeof(Image));
            tileBorder.GetComponent<Image>().sprite = Blank("Border");

            // The 42 cells are named "Cell 0" to "Cell 41" so that typed commands can name them;
            // index = row * 7 + column.
            GameObject[] cells = new GameObject[42];
            Sprite cellSprite = Blank("Cell");
            for (int i = 0; i < cells.Length; i++)
            {
                cells[i] = Ui("Cell " + i, tileGridObject.transform, Vector2.zero, new Vector2(1, 1), typeof(Image), typeof(Button), typeof(EventTrigger), typeof(BoxCollider2D));
                cells[i].tag = "Cell";
                cells[i].GetComponent<Image>().sprite = cellSprite;
                // Trigger colliders let counters overlap the cells without being blocked by them.
                cells[i].GetComponent<BoxCollider2D>().isTrigger = true;
                Cell cell = cells[i].AddComponent<Cell>();
                // A click runs Place; Host's click finds the Button as the IPointerClickHandler.
                cells[i].GetComponent<Button>().onClick.AddListener(cell.Place);
                // Hover shows the counter's properties and leaving hides them, through the trigger
                // the cell was created with.
                OnPointer(cells[i], () => cell.ShowCounterProperties(true), () => cell.ShowCounterProperties(false));
            }
            // Called after the loop, once all 42 cells are children of the grid.
            grid.LayoutNow();

            // Wired after all the parts exist: texts, cells, border prefab, restart button,
            // property labels, game-over menu and wheel.
            Set(gameManager, "scoreToWinText", scoreToWin);
            Set(gameManager, "maximumTurnsText", maximumTurns);
            Set(gameManager, "cellObjects", cells);
            Set(gameManager, "tileBorder", tileBorder);
            Set(gameManager, "sidePanelRestartButton", restart);
            Set(gameManager, "counterNameText", properties[0]);
            Set(gameManager, "counterTypeText", properties[1]);
            Set(gameManager, "counterWeightText", properties[2]);
            Set(gameManager, "counterOwnerText", properties[3]);
            Set(gameManager, "counterTetherStateText", properties[4]);
            Set(gameManager, "gameOverMenu", gameOverMenu);
            Set(gameManager, "powerUpWheel", wheel);
            // The points effect uses FloatingGraphic rather than the plain self-destroying effect.
            Set(solutions, "pointsVFX", Effect<FloatingGraphic>("Points Effect"));
            Set(solutions, "blockedScoringLineVFX", Effect("Blocked Line Effect"));

            // A second pause and options pair, this time under the match canvas.
            BuildPauseAndOptions(canvas.transform);
            // Hidden only now, after everything above has been built.
            statisticsPanel.SetActive(false);
        }

        // A player: its counter prefab, cursor, colour, score and streak texts, and sound.
        private static Player BuildPlayer(string name, int index, Color colour, Transform panel, GameOverMenu gameOverMenu)
        {
            // Tagged with the name plus " Player", for example "Cross Player".
            Player player = new GameObject(name, typeof(AudioSource)) { tag = name + " Player" }.AddComponent<Player>();
            GameObject counter = CounterPrefab(typeof(Counter), name + " Counter", name, Counter.CounterTypes.Player, 1f, GravityMutator.GravityStrengths.Weak, Effect("Squash Effect"));
            // CounterPrefab tagged it "Cross Counter"; this overwrites the tag with the plain
            // name, which Host.Symbol maps to 'X' or 'O'.
            counter.tag = name;
            Set(player, "playerName", name);
            Set(player, "index", index);
            Set(player, "counter", counter);
            Set(player, "sprite", Blank(name));
            // Named so that Host.Show can print the cursor texture's name during a match.
            Set(player, "cursorTexture", new Texture2D(32, 32) { name = name + " Cursor" });
            Set(player, "counterColour", colour);
            Set(player, "gameOverMenu", gameOverMenu);
            Set(player, "scoringLineCreated", new AudioClip { name = "Scoring Line" });
            Set(player, "scoringLineBlocked", new AudioClip { name = "Blocked Line" });
            // The score uses legacy Text, tagged with the name plus " Score", and starts at "0";
            // Host.Show reads it through its Text fallback.
            GameObject score = Ui(name + " Score", panel, Vector2.zero, new Vector2(100, 40), typeof(Text));
            score.tag = name + " Score";
            score.GetComponent<Text>().text = "0";
            Set(player, "scoreStreakText", Label(name + " Score Streak", panel, "Score Streak: +0"));
            Set(player, "blockStreakText", Label(name + " Block Streak", panel, "Block Streak: +0"));
            return player;
        }

        // A counter prefab: body, solid collider a little smaller than a cell, sound, trail, sprite and network object.
        private static GameObject CounterPrefab(Type counterClass, string name, string counterName, Counter.CounterTypes type, float mass, GravityMutator.GravityStrengths strength, GameObject squashEffect)
        {
            // All the components are added when the prefab is created; the counter script is added
            // afterwards by type.
            GameObject prefab = Engine.NewPrefab(name, typeof(Rigidbody2D), typeof(BoxCollider2D), typeof(AudioSource), typeof(SpriteRenderer), typeof(NetworkObject));
            prefab.tag = name;
            // Kinematic bodies are moved by code, not by the physics forces.
            prefab.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
            // 0.9 is a little under the 1 by 1 cell, so neighbouring counters need not touch.
            prefab.GetComponent<BoxCollider2D>().size = new Vector2(0.9f, 0.9f);
            Sprite sprite = Blank(counterName);
            prefab.GetComponent<SpriteRenderer>().sprite = sprite;
            // The trail is a child, parented with worldPositionStays false so it sits at the
            // prefab's origin.
            new GameObject("Trail", typeof(TrailRenderer)).transform.SetParent(prefab.transform, false);
            // Added by type so power-ups get their own Counter subclasses; Set walks the base
            // types, so Counter's fields are still found on a subclass.
            Component counter = prefab.AddComponent(counterClass);
            Set(counter, "counterName", counterName);
            Set(counter, "counterType", type);
            Set(counter, "kinematicMass", mass);
            Set(counter, "gravityStrength", strength);
            // The unhighlighted sprite is the renderer's own sprite; the highlighted one is a
            // separate blank.
            Set(counter, "unhighlightedCounter", sprite);
            Set(counter, "highlightedCounter", Blank(counterName + " Highlighted"));
            Set(counter, "squashVFX", squashEffect);
            Set(counter, "spawnSound", new AudioClip { name = "Spawn" });
            Set(counter, "squashSound", new AudioClip { name = "Squash" });
            Set(counter, "tetherLineMaterial", new Material { name = "Tether" });
            return prefab;
        }

        // A mutator: its object (tagged as MutatorManager finds it), toggle button and sprites.
        private static T MutatorObject<T>(string name, string tag, string counterTag, Transform panel, Sprite tileSprite, Sprite tickSprite) where T : Mutator
        {
            // The tag is the string passed in, such as "BombMutator", which is how the mutator is
            // found.
            T mutator = new GameObject(name + " Mutator", typeof(AudioSource)) { tag = tag }.AddComponent<T>();
            Set(mutator, "mutatorName", name);
            Set(mutator, "counterTag", counterTag);
            Button toggle = Button(name, panel, mutator.OnToggleActiveState);
            // Toggles start with the tile sprite, so Host.ButtonText shows them without "(on)".
            toggle.GetComponent<Image>().sprite = tileSprite;
            Set(mutator, "mutatorButton", toggle);
            Set(mutator, "icon", Blank(name + " Icon"));
            Set(mutator, "tileSprite", tileSprite);
            Set(mutator, "tickSprite", tickSprite);
            return mutator;
        }

        // A power-up mutator: its counter prefab, the players' icons, sound and effect.
        private static T PowerUpMutator<T>(string name, string tag, string counterTag, Transform panel, Sprite tileSprite, Sprite tickSprite, GameObject squash, string prefabField, string crossIconField, string circleIconField) where T : Mutator
        {
            T mutator = MutatorObject<T>(name, tag, counterTag, panel, tileSprite, tickSprite);
            // BombMutator gets BombCounter and FlingMutator gets FlingCounter; any other T gets
            // BridgeGapCounter.
            Type counterType = typeof(T) == typeof(BombMutator) ? typeof(BombCounter) : typeof(T) == typeof(FlingMutator) ? typeof(FlingCounter) : typeof(BridgeGapCounter);
            GameObject prefab = CounterPrefab(counterType, name + " Counter", name, Counter.CounterTypes.PowerUp, 0.5f, GravityMutator.GravityStrengths.Strong, squash);
            // The tag becomes the counter tag, for example "BridgeGap", which Host.Symbol prints
            // as 'G'.
            prefab.tag = counterTag;
            Set(mutator, prefabField, prefab);
            // Two icons per power-up, named for example "Cross Bomb Icon", start black and
            // inactive; Host.Show prints enabled icons like these as dark or lit.
            foreach (var (field, player) in new[] { (crossIconField, "Cross"), (circleIconField, "Circle") })
            {
                GameObject icon = Ui($"{player} {name} Icon", panel, Vector2.zero, new Vector2(40, 40), typeof(Image));
                icon.GetComponent<Image>().color = Color.black;
                Set(mutator, field, icon.GetComponent<Image>());
                icon.SetActive(false);
            }
            Set(mutator, "onUseSound", new AudioClip { name = name });
            Set(mutator, "onUseParticleEffect", Effect(name + " Effect"));
            return mutator;
        }

        // A mutator's slider, whose parent holds its text.
        private static Slider MutatorSlider(string name, Transform panel, float min, float max, float value, UnityAction changed)
        {
            // The area parents both the slider and its value label, so the label is a sibling of
            // the slider.
            GameObject area = Ui(name + " Area", panel, Vector2.zero, new Vector2(300, 40));
            Slider slider = Ui(name, area.transform, Vector2.zero, new Vector2(200, 40), typeof(Slider)).GetComponent<Slider>();
            Label(name + " Value", area.transform, "");
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = true;
            // The value is set before the listener is added, so the initial value does not call
            // changed.
            slider.value = value;
            slider.onValueChanged.AddListener(_ => changed());
            return slider;
        }

        // The game-over menu: its sub-menu panel (outcome, foreground, close button), and ten statistic rows under a scroll zone,
        // which are active when the menu wakes so that it finds their value texts.
        private static GameObject BuildStatistics(GameOverMenu gameOverMenu)
        {
            StatisticsMenu statistics = Ui("Statistics Menu", gameOverMenu.transform, new Vector2(960, 540), new Vector2(900, 700)).AddComponent<StatisticsMenu>();
            Set(statistics, "parentMenu", gameOverMenu);
            // The game-over menu and its statistics menu point at each other as sub-menu and
            // parent.
            Set(gameOverMenu, "subMenu", statistics);
            Set(gameOverMenu, "foreground", Ui("Foreground", statistics.transform, new Vector2(960, 540), new Vector2(900, 700), typeof(Image)).GetComponent<Image>());
            Set(gameOverMenu, "outcomeText", Label("Outcome", statistics.transform, ""));
            Button close = Button("Close Statistics", statistics.transform, gameOverMenu.EndMatch);
            Set(gameOverMenu, "closeButton", close);
            Set(gameOverMenu, "closeButtonText", Label("Close Statistics Text", close.transform, ""));

            GameObject zone = Ui("Statistics Scroll Zone", gameOverMenu.transform, new Vector2(960, 500), new Vector2(800, 400), typeof(Scrollbar));
            ScrollZone scrollZone = zone.AddComponent<ScrollZone>();
            // Every scrollbar change calls OnScroll; the value itself is ignored.
            zone.GetComponent<Scrollbar>().onValueChanged.AddListener(_ => scrollZone.OnScroll());
            OnPointer(zone, () => scrollZone.ToggleScrollState(true), () => scrollZone.ToggleScrollState(false));
            GameObject list = Ui("Statistics List", zone.transform, new Vector2(960, 680), new Vector2(800, 400));
            // Set requires the field name exactly as the ScrollZone declares it.
            Set(scrollZone, "targetScollable", list);
            // Forty pixels, matching the row spacing below.
            Set(scrollZone, "rowHeight", 40f);
            Set(gameOverMenu, "statisticsList", list);
            string[] labels = { "Turns", "Match Time", "Score", "Longest Line", "Most Points in a Turn", "Highest Score Streak", "Highest Block Streak", "Power-Ups Used", "Time Playing", "Average Time per Turn" };
            for (int i = 0; i < labels.Length; i++)
            {
                // Rows sit 40 pixels apart from y 680 down: 680, 640, and so on to 320.
                GameObject row = Ui(labels[i], list.transform, new Vector2(960, 680 - 40 * i), new Vector2(800, 40));
                row.tag = "Statistic";
                // The first two rows, Turns and Match Time, get one value label each, and the
                // other eight get one per player, giving 18 value labels.
                foreach (string player in i < 2 ? new[] { "" } : new[] { " Cross", " Circle" })
                {
                    Label(labels[i] + player, row.transform, "").tag = "Statistic Value";
                }
            }
            return statistics.gameObject;
        }

        // A visual effect prefab that destroys itself after a second.
        private static GameObject Effect(string name) => Effect<DestroyAfterSetTime>(name);

        // A visual effect prefab of a type.
        private static GameObject Effect<T>(string name) where T : DestroyAfterSetTime
        {
            // An effect prefab is a RectTransform and an Image plus the effect script of type T.
            GameObject prefab = Engine.NewPrefab(name, typeof(RectTransform), typeof(Image));
            prefab.AddComponent<T>();
            return prefab;
        }

        // A UI object at a position with a size.
        private static GameObject Ui(string name, Transform parent, Vector2 position, Vector2 size, params Type[] components)
        {
            // The RectTransform is always the first component, followed by any that were asked
            // for.
            GameObject gameObject = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            if (parent is not null)
            {
                // Parented without keeping world position, then positioned, so the given position
                // ends up as the world position whatever the parent.
                gameObject.transform.SetParent(parent, false);
            }
            gameObject.transform.position = position;
            ((RectTransform)gameObject.transform).sizeDelta = size;
            return gameObject;
        }

        // A text.
        private static TextMeshProUGUI Label(string name, Transform parent, string text)
        {
            // A label sits at its parent's world position, or at the origin without a parent, and
            // has zero size.
            TextMeshProUGUI label = Ui(name, parent, parent is null ? Vector2.zero : (Vector2)parent.position, new Vector2(0, 0), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        // A message object that is shown while something happens.
        private static GameObject Message(string name, Transform parent, string text)
        {
            GameObject message = Label(name, parent, text).gameObject;
            // Starts hidden; the menu that owns it shows it.
            message.SetActive(false);
            return message;
        }

        // A button that calls a method when clicked.
        private static Button Button(string name, Transform parent, UnityAction onClick)
        {
            // Buttons are 200 by 60 at the parent's position, with their Image as the target
            // graphic.
            GameObject gameObject = Ui(name, parent, parent is null ? Vector2.zero : (Vector2)parent.position, new Vector2(200, 60), typeof(Image), typeof(Button));
            Button button = gameObject.GetComponent<Button>();
            button.targetGraphic = gameObject.GetComponent<Image>();
            button.onClick.AddListener(onClick);
            return button;
        }

        // An input field.
        private static TMP_InputField Input(string name, Transform parent) => Ui(name, parent, (Vector2)parent.position, new Vector2(400, 60), typeof(TMP_InputField)).GetComponent<TMP_InputField>();

        // Pointer enter and exit callbacks through an EventTrigger.
        private static void OnPointer(GameObject target, Action enter, Action exit)
        {
            // Reuses an existing trigger, such as the one each cell is created with, or adds one.
            EventTrigger trigger = target.GetComponent<EventTrigger>() ?? target.AddComponent<EventTrigger>();
            EventTrigger.Entry enterEntry = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            enterEntry.callback.AddListener(_ => enter());
            EventTrigger.Entry exitEntry = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            exitEntry.callback.AddListener(_ => exit());
            // Entries are appended, so triggers added earlier keep working.
            trigger.triggers.Add(enterEntry);
            trigger.triggers.Add(exitEntry);
        }

        // A blank placeholder sprite.
        private static Sprite Blank(string name, int width = 4, int height = 4)
        {
            // The texture is width by height pixels (4 by 4 by default), with the pivot at its
            // centre; the sprite and the texture share the name.
            Sprite sprite = Sprite.Create(new Texture2D(width, height) { name = name }, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        // Sets a serialized field (or an auto-property's serialized backing field) as the scene would.
        private static void Set(object target, string field, object value)
        {
            // Walks from the runtime type up through its base types, so fields declared on a base
            // class are found too.
            for (Type type = target.GetType(); type is not null; type = type.BaseType)
            {
                // An auto-property's serialized field is looked up by its backing field name, for
                // example "<Name>k__BackingField" for a property Name.
                FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    ?? type.GetField($"<{field}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (info is not null)
                {
                    // Sets the first match found, the one nearest the runtime type, and stops.
                    info.SetValue(target, value);
                    return;
                }
            }
            // Thrown only when no type in the chain has either name.
            throw new MissingFieldException(target.GetType().Name, field);
        }
    }
}
