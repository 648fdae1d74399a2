/*
 * Tests drive the factory panel through the Host test double. Each test builds buildings, opens a
 * window and calls Frames.Step so the panel can react. It then clicks panel buttons by label or
 * sets widgets, and checks the amount field, the engine's BatchState, the status text or VFInput's
 * flags. Opened is the shared setup. Tests that change Plugin.Instance.Maximum, clear window parts
 * or open several windows call Support.Start themselves, so their changes are made before a panel
 * is opened.
 */
using System;
using QuavaVex.HoneyIShrunkTheFactory;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PanelTests
{
    /// <summary>
    /// Starts a game, builds an assembler with the gear recipe and opens its window. The
    /// assembler's entity id comes back through the out parameter for later State lookups.
    /// </summary>
    static Host Opened(out int assembler)
    {
        var host = Support.Start();
        assembler = host.Build(Host.Assembler, Host.GearRecipe);
        host.Open(assembler);
        // One frame lets the panel see the opened window and show itself before the test reads any
        // widget.
        Frames.Step();
        return host;
    }

    /// <summary>
    /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so averaging corners 0
    /// and 2 gives the centre. For example, (100,50) and (300,250) give (200,150); z is zeroed for
    /// use as a mouse position.
    /// </summary>
    static Vector3 PanelCenter(Host host)
    {
        var corners = new Vector3[4];
        host.Panel<RectTransform>("panel").GetWorldCorners(corners);
        return new Vector3((corners[0].x + corners[2].x) / 2f, (corners[0].y + corners[2].y) / 2f, 0f);
    }

    /// <summary>
    /// The preset list counts as open when the 50x button is active in the hierarchy, that is, when
    /// it and every parent are active.
    /// </summary>
    static bool PresetsOpen(Host host) { return host.PanelButton("50x").gameObject.activeInHierarchy; }

    [Fact]
    public void ChoosingThe50xPresetAndApplyingSetsFifty()
    {
        var host = Opened(out int assembler);
        host.PanelButton("Multiplier presets").Click();
        host.PanelButton("50x").Click();
        // A preset only fills the amount field; Requested stays unchanged until Apply is clicked.
        Assert.Equal("50", host.Panel<InputField>("amount").text);
        host.PanelButton("Apply").Click();
        Assert.Equal(50, host.State(assembler).Requested);
        Assert.StartsWith("Active: 50x  |  Selected: 50x", host.Status);
    }

    [Fact]
    public void MaximumBoundsSliderPresetsAndApply()
    {
        var host = Support.Start();
        // The cap of 20 is set before the building is built and its window opened, so the panel
        // starts with that maximum.
        Plugin.Instance.Maximum.Value = 20;
        int assembler = host.Build(Host.Assembler, Host.GearRecipe);
        host.Open(assembler);
        Frames.Step();
        var slider = host.Panel<Slider>("slider");
        // Setting the slider past the cap clamps it to 20, and the amount field follows the
        // slider.
        slider.value = 50;
        Assert.Equal(20, slider.value);
        Assert.Equal("20", host.Panel<InputField>("amount").text);
        slider.value = 13;
        Assert.Equal("13", host.Panel<InputField>("amount").text);
        // Presets above the cap are not interactable, so clicking 30x below leaves the field at
        // 13.
        Assert.True(host.PanelButton("20x").interactable);
        Assert.False(host.PanelButton("30x").interactable);
        host.PanelButton("Multiplier presets").Click();
        host.PanelButton("30x").Click();
        Assert.Equal("13", host.Panel<InputField>("amount").text);
        // A typed value above the cap is refused with this message, and no state asking for 30
        // appears.
        Assert.Equal("Enter a whole number from 1 to 20.", host.Apply("30"));
        Assert.False(host.HasState(assembler) && host.State(assembler).Requested == 30);
        // After raising the cap and stepping a frame, the same slider clamps 50 to 40 instead of
        // 20.
        Plugin.Instance.Maximum.Value = 40;
        Frames.Step();
        slider.value = 50;
        Assert.Equal("40", host.Panel<InputField>("amount").text);
    }

    [Fact]
    public void InputGuardBlocksTheGameWhilePointerOrKeysBelongToThePanel()
    {
        var host = Opened(out _);
        // With the pointer over the panel's centre, one frame makes the guard set onGUI,
        // onGUIOperate and inScrollView. inputing stays false because no field has focus.
        Input.mousePosition = PanelCenter(host);
        Frames.Step();
        Assert.True(VFInput.onGUI && VFInput.onGUIOperate && VFInput.inScrollView);
        Assert.False(VFInput.inputing);
        // A press inside followed by a release outside keeps onGUI true for the release frame and
        // the next one; it clears only on the third step.
        Input.PressMouse(0);
        Frames.Step();
        Input.mousePosition = new Vector3(0f, 0f, 0f);
        Input.ReleaseMouse(0);
        Frames.Step();
        Assert.True(VFInput.onGUI);
        Frames.Step();
        Assert.True(VFInput.onGUI);
        Frames.Step();
        Assert.False(VFInput.onGUI);
        // Focusing the amount field sets inputing, so keyboard input belongs to the panel.
        host.Panel<InputField>("amount").isFocused = true;
        Frames.Step();
        Assert.True(VFInput.inputing);
    }

    [Fact]
    public void EscapeAndAClickOutsideCloseThePresetList()
    {
        var host = Opened(out _);
        host.PanelButton("Multiplier presets").Click();
        Assert.True(PresetsOpen(host));
        // Escape closes the preset list on the next frame.
        Input.PressKey(KeyCode.Escape);
        Frames.Step();
        Assert.False(PresetsOpen(host));
        host.PanelButton("Multiplier presets").Click();
        // The dismiss button stands for a click outside the list and closes it as well.
        host.PanelButton("Dismiss multiplier presets").Click();
        Assert.False(PresetsOpen(host));
    }

    [Fact]
    public void WindowsTakePrecedenceInOrderAndTheRecipePickerHidesThePanel()
    {
        var host = Support.Start();
        int assembler = host.Build(Host.Assembler, Host.GearRecipe), fractionator = host.Build(Host.Fractionator), exchanger = host.Build(Host.Exchanger), lab = host.Build(Host.Lab, Host.MatrixRecipe);
        host.ExchangerOf(exchanger).targetState = 1f;
        // Windows open in the order lab, exchanger, fractionator, assembler. Each loop pass steps
        // a frame, checks that the panel shows the highest window still open, then closes that
        // window. The expected order is assembler, fractionator, exchanger, lab.
        foreach (var id in new[] { lab, exchanger, fractionator, assembler }) host.Open(id);
        foreach (var (expected, window) in new (int, UIWindow)[] { (assembler, host.Ui.assemblerWindow), (fractionator, host.Ui.fractionatorWindow), (exchanger, host.Ui.exchangerWindow), (lab, host.Ui.labWindow) })
        {
            Frames.Step();
            Assert.True(host.PanelShown());
            Assert.Equal(expected, host.Panel<int>("entity"));
            window.Close();
        }
        // Once all four windows are closed, the panel hides.
        Frames.Step();
        Assert.False(host.PanelShown());
        host.Open(assembler);
        // With the recipe picker open, the panel stays hidden even though the assembler window is
        // open again.
        UIRecipePicker.isOpened = true;
        Frames.Step();
        Assert.False(host.PanelShown());
    }

    [Fact]
    public void PanelBuildsWithoutTheCopyButtonOrStationSlider()
    {
        var host = Support.Start();
        // Both parts are removed before the building exists; the panel must still build, and
        // applying 2 must still work.
        host.Ui.assemblerWindow.copyButton = null;
        host.Ui.stationWindow = null;
        int assembler = host.Build(Host.Assembler, Host.GearRecipe);
        Assert.StartsWith("Active: 2x", host.OpenAndApply(assembler, 2));
    }

    [Fact]
    public void ExternalPanelAnchorsToItsAnchorAndAppliesThroughItsCallback()
    {
        var host = Support.Start();
        var anchor = (RectTransform)new GameObject("External", typeof(RectTransform)).transform;
        anchor.SetParent(host.Ui.transform, false);
        anchor.sizeDelta = new Vector2(200f, 100f);
        int shared = 4;
        // Registers an external panel with a 200 by 100 anchor, a getter and a setter over the
        // local shared value. Apply writes through the setter, so shared becomes 25, and the
        // status text speaks of all recipe slots.
        Plugin.RegisterExternalPanel(() => anchor, () => shared, value => shared = value);
        Assert.Equal("Selected: 25x\nApplies to all recipe slots on their next batch.", host.Apply("25"));
        Assert.Equal(25, shared);
        Frames.Step();
        var corners = new Vector3[4];
        anchor.GetWorldCorners(corners);
        // After one frame, the panel's x sits 2 units right of the anchor's top-right corner.
        Assert.Equal(corners[2].x + 2f, host.Panel<RectTransform>("panel").anchoredPosition.x);
    }

    [Fact]
    public void APanelExceptionDisposesThePanelOnceAndLogsIt()
    {
        var host = Opened(out _);
        // The anchor getter throws on the next frame. Over two frames, exactly one log entry
        // carries that exception, so the second frame neither retries nor logs again, and the
        // panel root is gone.
        Plugin.RegisterExternalPanel(() => throw new InvalidOperationException("anchor failed"), () => 1, value => { });
        string log = Support.Log(() => { Frames.Step(); Frames.Step(); });
        Assert.Single(log.Split("Factory panel disabled: ", StringSplitOptions.None), part => part.StartsWith("System.InvalidOperationException: anchor failed"));
        Assert.Null(host.Panel<GameObject>("root"));
    }
}
