using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

[Collection("Engine")]
public class EngineUiTests
{
    static Event Key(char c, KeyCode code = KeyCode.None) => new Event { type = EventType.KeyDown, character = c, keyCode = code };

    [Fact]
    public void ClickFiresButtonOnlyWhenInteractable()
    {
        var go = new GameObject("button", typeof(RectTransform));
        var button = go.AddComponent<Button>();
        int clicks = 0;
        button.onClick.AddListener(() => clicks++);
        var data = new PointerEventData(EventSystem.current);

        Assert.True(ExecuteEvents.Execute(go, data, ExecuteEvents.pointerClickHandler));
        Assert.Equal(1, clicks);
        button.interactable = false;
        ExecuteEvents.Execute(go, data, ExecuteEvents.pointerClickHandler);
        Assert.Equal(1, clicks);
        button.interactable = true;
        data.button = PointerEventData.InputButton.Right;
        ExecuteEvents.Execute(go, data, ExecuteEvents.pointerClickHandler);
        Assert.Equal(1, clicks);
        Object.DestroyImmediate(go);
    }

    [Fact]
    public void SliderClampsRoundsAndNotifiesOnlyOnChange()
    {
        var slider = new GameObject("slider", typeof(RectTransform)).AddComponent<Slider>();
        var seen = new List<float>();
        slider.maxValue = 10;
        slider.wholeNumbers = true;
        slider.onValueChanged.AddListener(seen.Add);

        slider.value = 3.6f;
        slider.value = 4.2f;      // rounds to 4 again: no event
        slider.value = 15f;       // clamped to 10
        slider.SetValueWithoutNotify(2f);
        Assert.Equal(2f, slider.value);
        slider.minValue = 5;      // the value follows the new minimum
        Assert.Equal(new List<float> { 4f, 10f, 5f }, seen);
        Assert.Equal(0f, slider.normalizedValue);
        Object.DestroyImmediate(slider.gameObject);
    }

    [Fact]
    public void TypingIntoClickedInputFieldEndsEditWithFinalText()
    {
        var go = new GameObject("field", typeof(RectTransform));
        var field = go.AddComponent<InputField>();
        field.textComponent = new GameObject("label", typeof(RectTransform)).AddComponent<Text>();
        field.text = "old";
        var edits = new List<string>();
        field.onEndEdit.AddListener(edits.Add);
        var data = new PointerEventData(EventSystem.current);
        ExecuteEvents.Execute(go, data, ExecuteEvents.pointerDownHandler);
        ExecuteEvents.Execute(go, data, ExecuteEvents.pointerUpHandler);
        ExecuteEvents.Execute(go, data, ExecuteEvents.pointerClickHandler);
        Assert.Same(go, EventSystem.current.currentSelectedGameObject);
        Assert.True(field.isFocused);

        foreach (char c in "abx")                           // focusing selected all: "old" is replaced
            field.ProcessEvent(Key(c));
        field.ProcessEvent(Key('\0', KeyCode.Backspace));
        field.ProcessEvent(Key('c'));
        Assert.Equal("abc", field.textComponent.text);
        field.ProcessEvent(Key('\n', KeyCode.Return));

        Assert.Equal(new List<string> { "abc" }, edits);
        Assert.Equal("abc", field.text);
        Assert.False(field.isFocused);
        Object.DestroyImmediate(field.textComponent.gameObject);
        Object.DestroyImmediate(go);
    }
}
