using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;

namespace WorkforceHelper {

  // Windows UI Automation: the control tree of one window, with the stable
  // automation ids and exact names of the controls that make up the page.
  // The tree is read with an explicit property cache (CacheRequest), because
  // reading a control live is a cross-process call per property and a
  // settings page has hundreds of controls. maxNodes and maxDepth keep the
  // structured result small.
  //
  // Every node carries a ref ("rid", the runtime id joined with dots, e.g.
  // "2.11.111305.3") so the next step can act on the exact element.
  public static class Uia {

    /// <summary>
    /// Every property that Node, Matches or ByRid reads must be listed here. Cached swallows the
    /// error for an uncached property, so a missing entry silently reads as absent rather than
    /// failing.
    /// </summary>
    private static readonly AutomationProperty[] Props = new AutomationProperty[] {
      AutomationElement.RuntimeIdProperty,
      AutomationElement.NameProperty,
      AutomationElement.ControlTypeProperty,
      AutomationElement.AutomationIdProperty,
      AutomationElement.ClassNameProperty,
      AutomationElement.BoundingRectangleProperty,
      AutomationElement.IsEnabledProperty,
      AutomationElement.IsOffscreenProperty,
      AutomationElement.HasKeyboardFocusProperty,
      AutomationElement.IsPasswordProperty,
      AutomationElement.IsInvokePatternAvailableProperty,
      AutomationElement.IsValuePatternAvailableProperty,
      AutomationElement.IsTogglePatternAvailableProperty,
      AutomationElement.IsExpandCollapsePatternAvailableProperty,
      AutomationElement.IsSelectionItemPatternAvailableProperty,
      AutomationElement.IsScrollPatternAvailableProperty,
      AutomationElement.IsScrollItemPatternAvailableProperty,
      AutomationElement.IsRangeValuePatternAvailableProperty,
      AutomationElement.IsWindowPatternAvailableProperty,
      ValuePattern.ValueProperty,
      TogglePattern.ToggleStateProperty,
      ExpandCollapsePattern.ExpandCollapseStateProperty,
      SelectionItemPattern.IsSelectedProperty,
      RangeValuePattern.ValueProperty
    };

    private static CacheRequest Request() {
      CacheRequest request = new CacheRequest();
      // Only the element's own properties are cached. Walk hands the same request to GetFirstChild
      // and GetNextSibling, so every child it reaches carries this cache too.
      request.TreeScope = TreeScope.Element;
      // This filter must match the walker's ControlViewCondition, or the cache and the walk would
      // see different trees.
      request.TreeFilter = Automation.ControlViewCondition;
      foreach (AutomationProperty property in Props) request.Add(property);
      return request;
    }

    // The window a command talks to: the given hwnd, else the foreground one.
    public static IntPtr Hwnd(Dictionary<string, object> a, bool foregroundDefault) {
      IntPtr hwnd;
      // hwnd arrives as a number and is widened through long.
      if (Args.Has(a, "hwnd")) hwnd = new IntPtr((long)Args.Num(a, "hwnd", 0));
      else if (foregroundDefault) hwnd = Native.GetForegroundWindow();
      else throw new HelperException("bad_request", "hwnd is required.");
      // A stale or closed hwnd is rejected before any UIA call.
      if (hwnd == IntPtr.Zero || !Native.IsWindow(hwnd))
        throw new HelperException("not_found", "The window is gone. List windows again.");
      return hwnd;
    }

    // ---- properties -------------------------------------------------------

    private static object Cached(AutomationElement el, AutomationProperty property) {
      // Passing true makes an unsupported property come back as the NotSupported marker rather
      // than a default value, so the casts in the callers fail and the property reads as absent.
      // Any property not listed in Props also throws here and so reads as null.
      try { return el.GetCachedPropertyValue(property, true); }
      catch (Exception) { return null; }
    }

    private static string CachedString(AutomationElement el, AutomationProperty property) {
      string value = Cached(el, property) as string;
      return value ?? "";
    }

    private static bool CachedBool(AutomationElement el, AutomationProperty property, bool fallback) {
      object value = Cached(el, property);
      return value is bool ? (bool)value : fallback;
    }

    public static string RoleName(ControlType type) {
      if (type == null) return "unknown";
      string name = type.ProgrammaticName ?? "";
      // 12 is the length of "ControlType.", so "ControlType.Button" becomes "button".
      if (name.StartsWith("ControlType.")) name = name.Substring(12);
      return name.ToLowerInvariant();
    }

    private static string RuntimeId(int[] id) {
      if (id == null) return "";
      StringBuilder text = new StringBuilder();
      for (int i = 0; i < id.Length; i++) {
        if (i > 0) text.Append('.');
        text.Append(id[i].ToString(CultureInfo.InvariantCulture));
      }
      return text.ToString();
    }

    private static int[] ParseRid(string rid) {
      // The inverse of RuntimeId. An empty or non-numeric part, as in "" or "2..3", is a
      // bad_request.
      string[] text = rid.Split('.');
      int[] id = new int[text.Length];
      for (int i = 0; i < text.Length; i++) {
        if (!int.TryParse(text[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out id[i]))
          throw new HelperException("bad_request", "Invalid element ref.");
      }
      return id;
    }

    // ---- the tree ---------------------------------------------------------

    private static Dictionary<string, object> Node(AutomationElement el, int depth, int parent) {
      Dictionary<string, object> node = new Dictionary<string, object>();
      node["d"] = depth;
      node["p"] = parent;
      node["rid"] = RuntimeId(Cached(el, AutomationElement.RuntimeIdProperty) as int[]);
      node["role"] = RoleName(Cached(el, AutomationElement.ControlTypeProperty) as ControlType);
      string name = CachedString(el, AutomationElement.NameProperty);
      if (name.Length > 0) node["name"] = Args.Clip(name, 200);
      string aid = CachedString(el, AutomationElement.AutomationIdProperty);
      if (aid.Length > 0) node["aid"] = Args.Clip(aid, 120);
      string cls = CachedString(el, AutomationElement.ClassNameProperty);
      if (cls.Length > 0) node["cls"] = Args.Clip(cls, 120);
      object rect = Cached(el, AutomationElement.BoundingRectangleProperty);
      if (rect is Rect) {
        Rect r = (Rect)rect;
        // Off-screen elements can report an empty or infinite box, which is left out.
        if (!r.IsEmpty && !double.IsInfinity(r.Width) && !double.IsInfinity(r.Height)) {
          // Rounded box edges (floats serialize verbatim and would bloat the
          // tree).
          node["rect"] = new List<object> {
            (int)Math.Round(r.X), (int)Math.Round(r.Y),
            (int)Math.Round(r.Width), (int)Math.Round(r.Height) };
        }
      }
      // An element whose enabled state cannot be read counts as enabled.
      if (!CachedBool(el, AutomationElement.IsEnabledProperty, true)) node["disabled"] = true;
      if (CachedBool(el, AutomationElement.IsOffscreenProperty, false)) node["offscreen"] = true;
      if (CachedBool(el, AutomationElement.HasKeyboardFocusProperty, false)) node["focused"] = true;

      bool password = CachedBool(el, AutomationElement.IsPasswordProperty, false);
      List<object> patterns = new List<object>();
      if (CachedBool(el, AutomationElement.IsInvokePatternAvailableProperty, false))
        patterns.Add("invoke");
      if (CachedBool(el, AutomationElement.IsValuePatternAvailableProperty, false)) {
        patterns.Add("value");
        string value = Cached(el, ValuePattern.ValueProperty) as string;
        if (!string.IsNullOrEmpty(value))
          node["value"] = password ? "********" : Args.Clip(value, 300);
      }
      if (CachedBool(el, AutomationElement.IsRangeValuePatternAvailableProperty, false)) {
        patterns.Add("range");
        object value = Cached(el, RangeValuePattern.ValueProperty);
        // A text value takes precedence over a range value.
        if (value is double && !node.ContainsKey("value")) node["value"] = (double)value;
      }
      if (CachedBool(el, AutomationElement.IsTogglePatternAvailableProperty, false)) {
        patterns.Add("toggle");
        object state = Cached(el, TogglePattern.ToggleStateProperty);
        if (state is ToggleState)
          node["toggle"] = ((ToggleState)state).ToString().ToLowerInvariant();
      }
      if (CachedBool(el, AutomationElement.IsExpandCollapsePatternAvailableProperty, false)) {
        patterns.Add("expand");
        object state = Cached(el, ExpandCollapsePattern.ExpandCollapseStateProperty);
        if (state is ExpandCollapseState)
          node["expand"] = ((ExpandCollapseState)state).ToString().ToLowerInvariant();
      }
      if (CachedBool(el, AutomationElement.IsSelectionItemPatternAvailableProperty, false)) {
        patterns.Add("select");
        if (CachedBool(el, SelectionItemPattern.IsSelectedProperty, false))
          node["selected"] = true;
      }
      if (CachedBool(el, AutomationElement.IsScrollPatternAvailableProperty, false))
        patterns.Add("scroll");
      if (CachedBool(el, AutomationElement.IsScrollItemPatternAvailableProperty, false))
        patterns.Add("scroll_into_view");
      if (CachedBool(el, AutomationElement.IsWindowPatternAvailableProperty, false))
        patterns.Add("window");
      if (patterns.Count > 0) node["patterns"] = patterns;
      return node;
    }

    // A depth-first walk of the cached control tree. visit returns the index
    // of the node it stored so children can point at their parent.
    private static void Walk(TreeWalker walker, CacheRequest request, AutomationElement el,
                             int depth, int maxDepth, int parent,
                             Func<AutomationElement, int, int, int> visit,
                             Func<bool> full, ref bool truncated) {
      // The cap is checked before each visit, so at most maxNodes nodes are stored. truncated is
      // set only when a further node was reached and skipped.
      if (full()) {
        truncated = true;
        return;
      }
      int index = visit(el, depth, parent);
      // A negative index from visit prunes the subtree. The root is depth 0, so maxDepth 12 yields
      // up to 13 levels.
      if (index < 0 || depth >= maxDepth) return;
      AutomationElement child = null;
      // A control can vanish during the walk. Its subtree is dropped, and the nodes already
      // gathered are kept.
      try { child = walker.GetFirstChild(el, request); }
      catch (ElementNotAvailableException) { return; }
      while (child != null) {
        if (full()) {
          truncated = true;
          return;
        }
        Walk(walker, request, child, depth + 1, maxDepth, index, visit, full, ref truncated);
        try { child = walker.GetNextSibling(child, request); }
        catch (ElementNotAvailableException) { child = null; }
      }
    }

    // computer.ui_tree: the controls of the window, breadth-capped.
    public static Dictionary<string, object> Tree(Dictionary<string, object> a) {
      IntPtr hwnd = Hwnd(a, true);
      // Depth is clamped to 1..40 and nodes to 10..3000, so a caller cannot request an unbounded
      // tree.
      int maxDepth = Args.Clamp(Args.Int(a, "depth", 12), 1, 40);
      int maxNodes = Args.Clamp(Args.Int(a, "maxNodes", 400), 10, 3000);
      CacheRequest request = Request();
      AutomationElement root = Root(hwnd, request);
      List<object> nodes = new List<object>();
      TreeWalker walker = new TreeWalker(Automation.ControlViewCondition);
      bool truncated = false;
      Walk(walker, request, root, 0, maxDepth, -1,
        (el, depth, parent) => {
          nodes.Add(Node(el, depth, parent));
          // The index in nodes is what children store as p. The root's p is -1.
          return nodes.Count - 1;
        },
        () => nodes.Count >= maxNodes, ref truncated);
      Dictionary<string, object> result = new Dictionary<string, object>();
      result["hwnd"] = hwnd.ToInt64();
      result["title"] = CachedString(root, AutomationElement.NameProperty);
      result["nodes"] = nodes;
      result["truncated"] = truncated;
      return result;
    }

    // The window's element, with the cache request's properties captured.
    private static AutomationElement Root(IntPtr hwnd, CacheRequest request) {
      AutomationElement root;
      // Only FromHandle runs inside the activation. Later elements get the cache because the
      // request is passed to the walker explicitly.
      using (request.Activate()) root = AutomationElement.FromHandle(hwnd);
      return root;
    }

    private static bool Matches(AutomationElement el, string name, string aid, string role, bool exact) {
      if (name != null) {
        string elName = CachedString(el, AutomationElement.NameProperty);
        bool hit = exact
          ? string.Equals(elName, name, StringComparison.OrdinalIgnoreCase)
          : elName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
        if (!hit) return false;
      }
      // The automation id matches case-sensitively, while the name matches case-insensitively.
      if (aid != null && !string.Equals(CachedString(el, AutomationElement.AutomationIdProperty),
                                         aid, StringComparison.Ordinal)) return false;
      // The role compares against RoleName's lowercase form, e.g. "button".
      if (role != null && RoleName(Cached(el, AutomationElement.ControlTypeProperty) as ControlType) != role)
        return false;
      return true;
    }

    private static List<AutomationElement> Search(IntPtr hwnd, string name, string aid,
                                                  string role, bool exact, int max, ref bool truncated) {
      CacheRequest request = Request();
      AutomationElement root = Root(hwnd, request);
      TreeWalker walker = new TreeWalker(Automation.ControlViewCondition);
      List<AutomationElement> found = new List<AutomationElement>();
      int visited = 0;
      // Returning 0 keeps the walk descending. Depth 60 and 6000 visited nodes bound the search on
      // large trees.
      Walk(walker, request, root, 0, 60, -1,
        (el, depth, parent) => {
          visited++;
          if (Matches(el, name, aid, role, exact)) found.Add(el);
          return 0;
        },
        () => found.Count >= max || visited >= 6000, ref truncated);
      return found;
    }

    // computer.ui_find: controls of the window matching name / aid / role.
    public static Dictionary<string, object> Find(Dictionary<string, object> a) {
      IntPtr hwnd = Hwnd(a, true);
      string name = Args.Str(a, "name", null);
      string aid = Args.Str(a, "aid", null);
      string role = Args.Str(a, "role", null);
      int max = Args.Clamp(Args.Int(a, "max", 20), 1, 100);
      bool truncated = false;
      List<AutomationElement> found = Search(hwnd, name, aid, role, false, max, ref truncated);
      List<object> nodes = new List<object>();
      // Matches are not tree positions, so d is 0 and p is -1.
      foreach (AutomationElement el in found) nodes.Add(Node(el, 0, -1));
      Dictionary<string, object> result = new Dictionary<string, object>();
      result["hwnd"] = hwnd.ToInt64();
      result["nodes"] = nodes;
      result["truncated"] = truncated;
      return result;
    }

    // computer.ui_focused: the element with keyboard focus, and its window.
    public static Dictionary<string, object> Focused() {
      CacheRequest request = Request();
      AutomationElement el;
      // The focused element may belong to any window, not just hwnd.
      using (request.Activate()) el = AutomationElement.FocusedElement;
      Dictionary<string, object> result = new Dictionary<string, object>();
      List<object> nodes = new List<object>();
      IntPtr handle = IntPtr.Zero;
      if (el != null) {
        nodes.Add(Node(el, 0, -1));
        // Controls without their own hwnd report 0, so the foreground window is used instead.
        try { handle = new IntPtr(el.Current.NativeWindowHandle); }
        catch (Exception) { handle = IntPtr.Zero; }
      }
      // Focus inside an owned window belongs to its top-level window.
      if (handle == IntPtr.Zero) handle = Native.GetForegroundWindow();
      IntPtr root = handle == IntPtr.Zero ? IntPtr.Zero : Native.GetAncestor(handle, 2u /* GA_ROOT */);
      // When GetAncestor fails, the handle itself is reported.
      if (root == IntPtr.Zero) root = handle;
      result["hwnd"] = root.ToInt64();
      result["nodes"] = nodes;
      return result;
    }

    // ---- act --------------------------------------------------------------

    // A control is clickable when it is not flagged off screen and has a
    // clickable point or a non-empty bounding rectangle.
    private static bool Clickable(AutomationElement el) {
      try {
        AutomationElement.AutomationElementInformation current = el.Current;
        if (current.IsOffscreen) return false;
        Point ignore;
        return el.TryGetClickablePoint(out ignore) || !el.Current.BoundingRectangle.IsEmpty;
      } catch (Exception) {
        return false;
      }
    }

    // The pattern a verb needs, or an error naming the verbs the control
    // does support.
    private static object Pattern(AutomationElement el, AutomationPattern pattern, string label) {
      object value;
      if (el.TryGetCurrentPattern(pattern, out value)) return value;
      List<string> supported = new List<string>();
      List<string> actions = new List<string>();
      foreach (AutomationPattern p in el.GetSupportedPatterns()) {
        // For example, "InvokePatternIdentifiers.Pattern" becomes "Invoke", which is a key of
        // PatternActions.
        string name = p.ProgrammaticName.Replace("PatternIdentifiers.Pattern", "");
        supported.Add(name);
        string verb;
        if (PatternActions.TryGetValue(name, out verb) && !actions.Contains(verb))
          actions.Add(verb);
      }
      // click is offered even when the control supports no pattern.
      if (Clickable(el)) actions.Add("click");
      throw new HelperException("bad_request",
        "The element does not support " + label + " (supports: " +
        (supported.Count > 0 ? string.Join(", ", supported.ToArray()) : "nothing") + ")." +
        (actions.Count > 0 ? " I reach it with computer.act " + string.Join(", ", actions.ToArray()) + "." : ""));
    }

    private static readonly Dictionary<string, string> PatternActions = new Dictionary<string, string>() {
      { "Invoke", "invoke" }, { "Toggle", "toggle" }, { "SelectionItem", "select" },
      { "ExpandCollapse", "expand, collapse" }, { "Value", "set_value" },
      { "RangeValue", "set_value" }, { "ScrollItem", "scroll_into_view" },
      { "Scroll", "scroll" }
    };

    // The element of the window whose runtime id equals the ref exactly.
    private static AutomationElement ByRid(IntPtr hwnd, string rid) {
      int[] wanted = ParseRid(rid);
      CacheRequest request = Request();
      AutomationElement root = Root(hwnd, request);
      AutomationElement match = null;
      bool truncated = false;
      Walk(new TreeWalker(Automation.ControlViewCondition), request, root, 0, 60, -1,
        (el, depth, parent) => {
          int[] id = Cached(el, AutomationElement.RuntimeIdProperty) as int[];
          if (id != null && id.Length == wanted.Length) {
            bool equal = true;
            // Runtime ids compare component by component after a length check, e.g.
            // "2.11.111305.3" against {2, 11, 111305, 3}.
            for (int i = 0; i < id.Length && equal; i++) equal = id[i] == wanted[i];
            if (equal) match = el;
          }
          return 0;
        },
        () => match != null, ref truncated);
      return match;
    }

    // A caller-supplied target. ref (computer.ui_*), else name + role (+ aid)
    // matched exactly, else when nothing matched exactly the loose match of
    // the find, which may be ambiguous.
    private static AutomationElement Target(IntPtr hwnd, Dictionary<string, object> a) {
      string rid = Args.Str(a, "rid", null);
      // A ref wins over name, aid and role. An unparseable ref is a bad_request, and a ref that
      // matches nothing yields null.
      if (rid != null) return ByRid(hwnd, rid);
      string name = Args.Str(a, "name", null);
      string aid = Args.Str(a, "aid", null);
      string role = Args.Str(a, "role", null);
      // A window_ action with no name and no aid acts on the window itself. Any role given is
      // ignored.
      if (name == null && aid == null && Args.Str(a, "action", "").StartsWith("window_"))
        return AutomationElement.FromHandle(hwnd);
      if (name == null && aid == null)
        throw new HelperException("bad_request", "This step needs a ref, a name or an automation id.");
      bool truncated = false;
      // Exact match is tried first, then the loose match. Three results are enough to tell one
      // match from many, so the count in the conflict message is at most 3.
      List<AutomationElement> found = Search(hwnd, name, aid, role, true, 3, ref truncated);
      if (found.Count == 0) found = Search(hwnd, name, aid, role, false, 3, ref truncated);
      if (found.Count > 1)
        throw new HelperException("conflict", found.Count + " elements match. Use a ref from computer.ui_tree to pick one.");
      // No match at all returns null, which Act reports as not_found.
      return found.Count == 1 ? found[0] : null;
    }

    // computer.act: one action on one element, then the element read back.
    public static Dictionary<string, object> Act(Dictionary<string, object> a) {
      IntPtr hwnd = Hwnd(a, true);
      string action = Args.Str(a, "action", "");
      AutomationElement el = Target(hwnd, a);
      if (el == null)
        throw new HelperException("not_found", "The element is gone (the UI changed). Observe again with computer.ui_tree.");
      // The snapshot is read once. The expect checks, the disabled check and the click all use it,
      // not live state.
      AutomationElement.AutomationElementInformation current = el.Current;
      string expectName = Args.Str(a, "expectName", null);
      string expectRole = Args.Str(a, "expectRole", null);
      // The name is clipped to 200 exactly as Node clips it, so a name copied from ui_tree or
      // ui_find compares equal.
      if (expectName != null && Args.Clip(current.Name ?? "", 200) != expectName)
        throw new HelperException("conflict", "The element changed: expected \"" + Args.Clip(expectName, 80) +
          "\" but found \"" + Args.Clip(current.Name, 80) + "\". Observe again before acting.");
      if (expectRole != null && RoleName(current.ControlType) != expectRole)
        throw new HelperException("conflict", "The element changed: expected a " + expectRole +
          " but found a " + RoleName(current.ControlType) + ". Observe again before acting.");
      long generation = Guard.Cleared(a);
      // Scrolls and window actions skip the element check. The generation is still passed on to
      // the click input below.
      if (action != "scroll" && action != "scroll_into_view" && !action.StartsWith("window_"))
        Guard.Element(hwnd, current, generation);
      // focus and scroll_into_view are still allowed on a disabled control.
      if (action != "focus" && action != "scroll_into_view" && !current.IsEnabled)
        throw new HelperException("conflict", "The element is disabled.");
      string value = Args.Str(a, "value", null);
      List<object> at = null;

      switch (action) {
        case "invoke":
          ((InvokePattern)Pattern(el, InvokePattern.Pattern, "invoke")).Invoke();
          break;
        case "set_value": {
          if (value == null) throw new HelperException("bad_request", "set_value needs a value.");
          object valuePattern;
          // A text value wins. Otherwise the value must parse as an invariant number ("0.5", not
          // "0,5") for RangeValue.
          if (el.TryGetCurrentPattern(ValuePattern.Pattern, out valuePattern)) {
            if (((ValuePattern)valuePattern).Current.IsReadOnly)
              throw new HelperException("conflict", "The field is read-only.");
            ((ValuePattern)valuePattern).SetValue(value);
            break;
          }
          double number;
          if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            throw new HelperException("bad_request", "The element has no text value; for sliders give a number.");
          ((RangeValuePattern)Pattern(el, RangeValuePattern.Pattern, "set_value")).SetValue(number);
          break;
        }
        case "toggle": {
          TogglePattern toggle = (TogglePattern)Pattern(el, TogglePattern.Pattern, "toggle");
          if (value == "on" || value == "off") {
            // A three-state control may need more than one toggle to land.
            for (int attempt = 0; attempt < 3 && ToggleOf(toggle) != value; attempt++) {
              string was = ToggleOf(toggle);
              toggle.Toggle();
              Until(1000, () => ToggleOf(toggle) != was);
            }
          } else {
            toggle.Toggle();
          }
          break;
        }
        case "expand":
          ((ExpandCollapsePattern)Pattern(el, ExpandCollapsePattern.Pattern, "expand")).Expand();
          break;
        case "collapse":
          ((ExpandCollapsePattern)Pattern(el, ExpandCollapsePattern.Pattern, "collapse")).Collapse();
          break;
        case "select":
          ((SelectionItemPattern)Pattern(el, SelectionItemPattern.Pattern, "select")).Select();
          break;
        case "scroll_into_view":
          ((ScrollItemPattern)Pattern(el, ScrollItemPattern.Pattern, "scroll_into_view")).ScrollIntoView();
          break;
        case "scroll": {
          ScrollPattern scroll = (ScrollPattern)Pattern(el, ScrollPattern.Pattern, "scroll");
          // A missing or unknown value scrolls down one small step.
          if (value == "up") scroll.ScrollVertical(ScrollAmount.SmallDecrement);
          else if (value == "page_up") scroll.ScrollVertical(ScrollAmount.LargeDecrement);
          else if (value == "page_down") scroll.ScrollVertical(ScrollAmount.LargeIncrement);
          else if (value == "left") scroll.ScrollHorizontal(ScrollAmount.SmallDecrement);
          else if (value == "right") scroll.ScrollHorizontal(ScrollAmount.SmallIncrement);
          else scroll.ScrollVertical(ScrollAmount.SmallIncrement);
          break;
        }
        case "focus":
          el.SetFocus();
          break;
        case "click":
        case "double_click":
        case "right_click": {
          if (current.IsOffscreen)
            throw new HelperException("conflict", "The element is off screen; use scroll_into_view first.");
          Point point;
          if (!el.TryGetClickablePoint(out point)) {
            Rect rect = current.BoundingRectangle;
            if (rect.IsEmpty) throw new HelperException("conflict", "The element has no clickable point.");
            // Centre of the box: for rect (100, 40, 200, 30) the click lands at (200, 55).
            point = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
          }
          // Screen coordinates are rounded to whole pixels before input is sent.
          int x = (int)Math.Round(point.X), y = (int)Math.Round(point.Y);
          string button = action == "right_click" ? "right" : "left";
          int count = action == "double_click" ? 2 : 1;
          // With a motion path the cursor travels to the element first.
          Dictionary<string, object> path = Args.Obj(a, "path");
          if (path != null) PathMotion.ElementClick(path, x, y, button, count, generation);
          else Input.Click(x, y, button, count, generation);
          at = new List<object> { x, y };
          break;
        }
        case "window_close":
        case "window_minimize":
        case "window_maximize":
        case "window_restore": {
          object windowPattern;
          // The element's own WindowPattern is preferred. Otherwise the command's window is used,
          // and the error names the action.
          if (!el.TryGetCurrentPattern(WindowPattern.Pattern, out windowPattern)) {
            AutomationElement window = AutomationElement.FromHandle(hwnd);
            windowPattern = Pattern(window, WindowPattern.Pattern, action);
          }
          WindowPattern win = (WindowPattern)windowPattern;
          if (action == "window_close") win.Close();
          else if (action == "window_minimize") win.SetWindowVisualState(WindowVisualState.Minimized);
          else if (action == "window_maximize") win.SetWindowVisualState(WindowVisualState.Maximized);
          else win.SetWindowVisualState(WindowVisualState.Normal);
          break;
        }
        default:
          throw new HelperException("bad_request", "Unknown action " + action + ".");
      }

      Dictionary<string, object> result = new Dictionary<string, object>();
      Dictionary<string, object> expect = Args.Obj(a, "expect");
      if (expect == null) {
        // Without expect, the read back waits a fixed settle time: 250 ms by default, clamped to
        // 0..3000.
        Thread.Sleep(Args.Clamp(Args.Int(a, "settleMs", 250), 0, 3000));
        ReadBack(el, hwnd, action, result);
      } else {
        Stopwatch watch = Stopwatch.StartNew();
        // Polls for up to 2 s. On a timeout the last read back is still returned, and waitedMs
        // shows how long it waited.
        Until(2000, () => {
          ReadBack(el, hwnd, action, result);
          return Settled(expect, result);
        });
        result["waitedMs"] = watch.ElapsedMilliseconds;
      }
      IntPtr foreground = Native.GetForegroundWindow();
      if (foreground != IntPtr.Zero) result["foreground"] = Windows.Describe(foreground, foreground, null);
      if (at != null) result["at"] = at;
      return result;
    }

    private static string ToggleOf(TogglePattern toggle) {
      // This yields "on", "off" or "indeterminate", the same form Node stores.
      return toggle.Current.ToggleState.ToString().ToLowerInvariant();
    }

    // Polls every 100 ms until shows() holds or ms have passed.
    private static bool Until(int ms, Func<bool> shows) {
      Stopwatch watch = Stopwatch.StartNew();
      while (!shows()) {
        if (watch.ElapsedMilliseconds >= ms) return false;
        Thread.Sleep(100);
      }
      return true;
    }

    // The element as it stands after the action, or exists = false when it
    // (or its window) is gone.
    private static void ReadBack(AutomationElement el, IntPtr hwnd, string action, Dictionary<string, object> result) {
      // result is reused across polls, so the previous element is cleared before each read back.
      result.Remove("element");
      result["exists"] = false;
      // A closed window may linger as a hidden hwnd for a moment, so after window_close a hidden
      // window already counts as gone.
      if (!Native.IsWindow(hwnd) || (action == "window_close" && !Native.IsWindowVisible(hwnd))) return;
      try {
        Dictionary<string, object> node = Node(el.GetUpdatedCache(Request()), 0, -1);
        // A stale element can still read back with every property missing. An unknown role with no
        // name is taken as the element being gone.
        if ((string)node["role"] == "unknown" && !node.ContainsKey("name")) return;
        result["element"] = node;
        result["exists"] = true;
      } catch (ElementNotAvailableException) {
      }
    }

    // Whether the read-back element shows what the caller expects.
    private static bool Settled(Dictionary<string, object> expect, Dictionary<string, object> result) {
      // A vanished element settles every expectation, so the wait ends early. When gone is
      // expected, the wait goes on only while the element still exists.
      if (!(bool)result["exists"]) return true;
      Dictionary<string, object> node = (Dictionary<string, object>)result["element"];
      object gone = Args.Get(expect, "gone");
      if (gone is bool && (bool)gone) return false;
      string value = Args.Str(expect, "value", null);
      // For sliders, e.g. 50.0 reads as "50" and 0.25 as "0.25".
      if (value != null && ValueText(node) != value) return false;
      string toggle = Args.Str(expect, "toggle", null);
      // The comparison is ordinal. Node stores the toggle state in lowercase, so "on", "off" or
      // "indeterminate" must be given in lowercase.
      if (toggle != null && !string.Equals(node.ContainsKey("toggle") ? node["toggle"] as string : null, toggle))
        return false;
      object expanded = Args.Get(expect, "expanded");
      if (expanded is bool &&
          (node.ContainsKey("expand") && node["expand"] as string == "expanded") != (bool)expanded)
        return false;
      object selected = Args.Get(expect, "selected");
      // Node writes "selected" only when it is true, so its presence is the state.
      if (selected is bool && node.ContainsKey("selected") != (bool)selected) return false;
      return true;
    }

    // The value an expectation names: strings compare as they are, and a
    // numeric value (a slider's) compares in its invariant text form.
    private static string ValueText(Dictionary<string, object> node) {
      object value;
      if (!node.TryGetValue("value", out value) || value == null) return "";
      if (value is double)
        return ((double)value).ToString(CultureInfo.InvariantCulture);
      return value as string ?? "";
    }
  }
}
