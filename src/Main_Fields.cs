/*
 * Holds the state of the Main plugin's IMGUI windows and tools: where each window sits and its
 * window ID, which windows are shown, the text behind each editable number, undo stacks, scroll
 * positions, search queries, icon and style caches, and reflection handles into game types. Only
 * field initializers run here; the rest of the partial class reads and changes these values.
 * Static fields keep one value per process, shared by every Main instance, unlike the per-instance
 * fields.
 */
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using static Landfall.TABS.UnitRig;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Collections;

namespace CalviLor
{
    public partial class Main : BaseUnityPlugin
    {
        private bool isMinimized = true;
        
        /// <summary>
        /// Screen.width is read once, when the instance is built, so these rectangles are anchored
        /// to the right edge of the resolution at that moment and do not follow a later resize. At
        /// 1920 wide, miniRect starts at x 1820 and ends at 1900, leaving a 20 px margin. hubRect
        /// starts at 1705 and also ends at 1900.
        /// </summary>
        private Rect miniRect       = new Rect((float)(Screen.width - 100), 10f, 80f, 80f);
        private Rect hubRect        = new Rect((float)(Screen.width - 215), 50f, 195f, 450f); 
        private Rect transformRect  = new Rect((float)(Screen.width - 600), 50f, 365f, 120f);
        private Rect propListRect   = new Rect(80f, 340f, 395f, 345f);
        private Rect visibilityRect = new Rect((float)(Screen.width - 940), 475f, 320f, 55f);
        private Rect powerToolsRect = new Rect((float)(Screen.width - 600), 535f, 365f, 100f);
        private Rect outfitRect     = new Rect((float)(Screen.width - 940), 545f, 335f, 100f);
        private Rect cameraRect     = new Rect((float)(Screen.width - 255), 605f, 235f, 250f);
        /// <summary>
        /// Mathf.Max keeps the left edge at least 20 px from the screen edge on narrow screens. At
        /// 1280 wide, 1280 - 1400 = -120 becomes 20. At 1920 wide the window starts at 520.
        /// </summary>
        private Rect workshopRect   = new Rect((float)Mathf.Max(20, (Screen.width - 1400)), 30f, 455f, 575f); 
        private Rect unitModeRect   = new Rect((float)Mathf.Max(20, (Screen.width - 1340)), 60f, 390f, 520f); 
        private Rect settingsRect   = new Rect((float)(Screen.width - 940), 100f, 320f, 375f);

        /// <summary>
        /// IMGUI tells windows apart by these IDs, so each must be distinct. Two windows sharing
        /// one ID would mix their focus and drag state, so a new window needs an unused value.
        /// </summary>
        private readonly int miniID       = 1002;
        private readonly int hubID        = 1003;
        private readonly int transformID  = 2001;
        private readonly int visibilityID = 2002;
        private readonly int powerToolsID = 2003;
        private readonly int outfitID     = 2004;
        private readonly int propListID   = 2006;
        private readonly int cameraID     = 2007;
        private readonly int settingsID   = 2008; 
        private readonly int workshopID   = 2010; 
        private readonly int unitModeID   = 2011; 
        
        private bool showSettingsUI = false;
        public bool showTransformUI = false;
        private bool showVisibilityUI = false;
        private bool showPowerToolsUI = false;
        private bool showOutfitUI = false;
        private bool showPropListUI = false;
        private bool autoOpenEquippedCards = true; 
        private bool showCameraUI = false;
        private bool showWorkshopUI = false;
        private bool showUnitModeUI = false;
        /// <summary>
        /// The tab index is an int so it can be used directly as a toolbar selection.
        /// </summary>
        private int unitModeTab = 0;
        private string unitBaseSearchQuery = "";
        private string unitPresetSearchQuery = "";
        private Vector2 unitPresetScroll = Vector2.zero;
        private bool applyPresetIncludeBase = true;
        private Vector2 unitBaseScroll = Vector2.zero;   

        private bool showRiderPicker = false;
        private string riderPickerSearchQuery = "";
        private Vector2 riderPickerScroll = Vector2.zero;
        private Vector2 riderListScroll = Vector2.zero;
        private int selectedRiderIndex = 0;
        /// <summary>
        /// Both drag indices start at -1, which is outside any list index, so the initial state
        /// points at no rider row.
        /// </summary>
        private int draggingRiderIndex = -1;
        private int dragTargetRiderIndex = -1;
        private float dragStartMouseY = 0f;
        private bool hasStartedRiderDrag = false;
        private bool keepSeatCoordsOnSwap = false;
        /// <summary>
        /// Readonly fixes only the list reference; its contents can still be cleared and refilled.
        /// </summary>
        private readonly List<Rect> riderRowRects = new List<Rect>();
        /// <summary>
        /// Values are kept as strings so a half-typed entry such as "-" or "1." survives between
        /// frames before it parses. The initial text shows positions with two decimals and
        /// rotations as whole numbers.
        /// </summary>
        private string riderPosXStr  = "0.00";
        private string riderPosYStr  = "0.00";
        private string riderPosZStr  = "0.00";
        private string riderRotXStr  = "0";
        private string riderRotYStr  = "0";
        private string riderRotZStr  = "0";
        private string riderDropDelayStr      = "0.0";
        private string riderParachuteSpeedStr = "0.0";

        private string unitPosXStr = "0.00";
        private string unitPosYStr = "0.00";
        private string unitPosZStr = "0.00";
        private string unitRotXStr = "0";
        private string unitRotYStr = "0";
        private string unitRotZStr = "0";

        private bool isEditingUnitModeSteps  = false;
        private bool confirmResetUnitMode    = false;

        /// <summary>
        /// The three labels are indexed by position, so their order matters wherever an index picks
        /// one.
        /// </summary>
        private readonly string[] mountTypeLabels = {
            "Sit", 
            "Hold", 
            "Sit & Hold"
        };

        /// <summary>
        /// These stacks are last-in first-out, so the most recent pushed value is the first one
        /// restored.
        /// </summary>
        private Stack<RiderSlotConfig> riderUndoStack   = new Stack<RiderSlotConfig>();
        private Stack<Vector3>         unitPosUndoStack = new Stack<Vector3>();
        private Stack<Vector3>         unitRotUndoStack = new Stack<Vector3>();

        private bool isDraggingUnitModeSlider     = false;
        /// <summary>
        /// Zero vectors and a null snapshot are the starting values before any slider drag records
        /// real ones.
        /// </summary>
        private Vector3 preDragUnitPos = Vector3.zero;
        private Vector3 preDragUnitRot = Vector3.zero;
        private RiderSlotConfig preDragRiderSnapshot = null;

        private int workshopSection = 0;   
        private int workshopTab  = 0;      
        private string workshopSearchQuery  = "";
        /// <summary>
        /// "ALL" appears in neither tag array below.
        /// </summary>
        private string workshopTagFilter    = "ALL";

        private int workshopUploadTagIdx = 0;
        private string workshopUploadMods   = "";
        private string workshopUploadDesc   = "";
        /// <summary>
        /// workshopTags inserts "UnitSet" before "Other", so the two arrays agree only for indices
        /// 0 to 3. Index 4 is "Other" in the outfit tags but "UnitSet" in the full list.
        /// </summary>
        private readonly string[] workshopOutfitTags = {"Weapon","Armor","Vehicle","Effect","Other"};
        private readonly string[] workshopTags       = {"Weapon","Armor","Vehicle","Effect","UnitSet","Other"};

        private Vector2 workshopBrowseScroll    = Vector2.zero;
        private Vector2 workshopUploadScroll    = Vector2.zero;
        private Vector2 workshopMyUploadsScroll = Vector2.zero;

        private string shareCodeInput  = "";
        private string shareCodeOutput = "";

        private bool hasAutoFetchedWorkshop = false;

        private string currentPropName = "NO PROP SELECTED";
        private string scaleX = "1"; private string scaleY = "1"; private string scaleZ = "1";
        private string posX = "0"; private string posY = "0"; private string posZ = "0";
        private string rotX = "0"; private string rotY = "0"; private string rotZ = "0";
        private Stack<PropTransformSnapshot> singleUndoStack = new Stack<PropTransformSnapshot>();
        private bool isDraggingSlider = false;
        private string activeTypedFieldName = "";
        public Stack<GroupUndoState> groupUndoStack = new Stack<GroupUndoState>();
        private bool isDraggingGroupSlider = false;
        private GroupUndoState preDragGroupState = null;
        private string activeGroupTypedFieldName = "";
        private bool mirrorTickScaleX = false; private bool mirrorTickScaleY = false; private bool mirrorTickScaleZ = false;
        private bool mirrorTickPosX = false; private bool mirrorTickPosY = false; private bool mirrorTickPosZ = false;

        /// <summary>
        /// This flag is static, so its setting applies to every Main instance at once.
        /// </summary>
        public static bool scaleGroupDistance = true;
        
        /// <summary>
        /// Keys are plain objects, so lookups use each key's own Equals and GetHashCode. For
        /// reference types without an override, that means identity.
        /// </summary>
        public Dictionary<object, string> customPropNames = new Dictionary<object, string>();
        
        private string propListSearchQuery = "";

        private bool propListCardGridMode = true;
        private int propCardColumns = 4;

        /// <summary>
        /// The binding flags include NonPublic, so private members are found too. If no member
        /// matches, these lookups yield null. For the field, "m_entity" is tried first and "Entity"
        /// only if that returns null. As static readonly fields, they are resolved once per type.
        /// </summary>
        private static readonly PropertyInfo bpEntityProp = typeof(UnitBlueprint).GetProperty("Entity", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo bpEntityField = typeof(UnitBlueprint).GetField("m_entity", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? typeof(UnitBlueprint).GetField("Entity", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Like the lookups above, this holds null if UnitEditorContentGrid has no field with this
        /// name.
        /// </summary>
        private static readonly FieldInfo contentContainerField = typeof(UnitEditorContentGrid).GetField("contentContainer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Both styles start null.
        /// </summary>
        private GUIStyle cachedCardTitleStyle = null;
        private GUIStyle cachedHintStyle = null;

        /// <summary>
        /// The initial capacity of 256 means the list does not reallocate until it holds more than
        /// 256 indices.
        /// </summary>
        private readonly List<int> filteredPropIndices = new List<int>(256);

        /// <summary>
        /// The texture and UV rect caches share CharacterItem keys, and entries stay until removed.
        /// </summary>
        private readonly Dictionary<CharacterItem, Texture2D> propIconTexCache = new Dictionary<CharacterItem, Texture2D>();
        private readonly Dictionary<CharacterItem, Rect> propIconUvCache = new Dictionary<CharacterItem, Rect>();
        
        private bool isEditingStepButtons = false; 

        private string groupUniformScale = "1.000"; 
        private string groupScaleX = "1.000"; private string groupScaleY = "1.000"; private string groupScaleZ = "1.000";
        private string groupPosX = "0.000"; private string groupPosY = "0.000"; private string groupPosZ = "0.000"; 
        private string groupRotX = "0"; private string groupRotY = "0"; private string groupRotZ = "0"; 
        /// <summary>
        /// visibilityMode and the hover and last-focus fields below start empty or zero. The object
        /// fields start null.
        /// </summary>
        private int visibilityMode = 0;
        public object lastSelectedWrapper = null; 
        private string lastFocusedControl = ""; 
        private object nativeLastWrapper = null; 
        private float uiSearchTimer = 0f; 
        private float nextCheckTime = 0f; 
        private object currentHoveredInList = null;

        private bool isMouseInAnyWindow = false; 

        private float pullSpeed = 800f; 
        /// <summary>
        /// The forced scroll value pairs with hasForcedGridScroll, which starts false.
        /// </summary>
        private float pendingGridScrollDir = 0f; 
        private float forcedGridScrollY = 0f; 
        private bool hasForcedGridScroll = false;
        
        private Vector2 cartridgeScrollPos = Vector2.zero;
        private string outfitSearchQuery = "";
        public string outfitWarningMessage = "";

        private Vector2 propListScrollPos = Vector2.zero;
        private Vector2 bgScrollPos = Vector2.zero;

        public List<object> currentEquippedWrappers = new List<object>();
        private Texture2D  sqolLogo         = null;
        private Texture2D  customBgTexture  = null;
        private Texture2D  defaultBgTexture = null;
        private List<string> availableBgImages = new List<string>();

        /// <summary>
        /// The array order is Primary, Secondary, Utility, so index 0 is Primary.
        /// </summary>
        private readonly EquipType[] equipTypes = { EquipType.Primary, EquipType.Secondary, EquipType.Utility };
        private Texture2D lastAppliedWinBg = null;
        /// <summary>
        /// The cached ScrollRect starts null. nextCatalogSrSearchTime starts at 0, so the first
        /// time check against it passes immediately.
        /// </summary>
        private ScrollRect cachedLeftCatalogSr     = null;
        private float      nextCatalogSrSearchTime = 0f;   

        /// <summary>
        /// These public statics start null or at Team.Red and keep their values for the whole
        /// process.
        /// </summary>
        public static List<PropAliasSlot> pendingBlueprintAliasSlots = null; 
        public static UnitBlueprint lastExportedEditorBlueprint = null; 
        public static Team lastExportedEditorTeam = Team.Red;

        /// <summary>
        /// The copied transform is static, so it works as one clipboard for all instances.
        /// hasCopiedTransform starts false, and the copied strings default to unit scale, zero
        /// position and zero rotation.
        /// </summary>
        private static bool hasCopiedTransform = false;
        private static string copiedScaleX = "1"; private static string copiedScaleY = "1"; private static string copiedScaleZ = "1";
        private static string copiedPosX = "0"; private static string copiedPosY = "0"; private static string copiedPosZ = "0";
        private static string copiedRotX = "0"; private static string copiedRotY = "0"; private static string copiedRotZ = "0";

        /// <summary>
        /// The camera settings are public statics, so any code with access to Main can read or
        /// change them without an instance. The pending inputs and offsets start at zero.
        /// </summary>
        public static bool isCameraOverrideEnabled = false;
        public static float camMoveSpeed = 4f; public static float camZoomSpeed = 8f; public static float camLookSpeed = 45f;
        public static Vector2 customPanOffset = Vector2.zero; public static float customZoomDelta = 0f; public static float customPitchAngle = 0f;
        public static Vector2 pendingPanInput = Vector2.zero; public static float pendingZoomInput = 0f; public static float pendingLookInput = 0f;
        public static bool requestCameraReset = false;

        public static bool isHoverXRayEnabled = true; 
        /// <summary>
        /// xrayFilterMode starts at -1, a different value from the zero that other mode fields
        /// start with.
        /// </summary>
        public static int xrayFilterMode = -1; 
        public static bool isDeleteModeEnabled = false; 
        public static bool isMassCopyModeEnabled = false; 
        public static bool isGroupModeEnabled = false;

        /// <summary>
        /// The four handles start null, and the flag starts false.
        /// </summary>
        private static PropertyInfo cachedEntGuidProp  = null;
        private static PropertyInfo cachedEntNameProp  = null;
        private static FieldInfo    cachedEntGuidField = null;
        private static FieldInfo    cachedEntNameField = null;
        private static bool cachedEntReflectionInit    = false;

        /// <summary>
        /// savedCartridges is a single static list shared by all instances, and it starts empty.
        /// </summary>
        public static List<OutfitCartridge> savedCartridges = new List<OutfitCartridge>();
    }
}
