/*
 * Enums for label styles and text categories.
 */
using Quavefen.Core.Dialogue;

namespace Quavefen.Core.Text;

public enum LabelStyle { None, Colon, Bracket, Dash, Line }
public enum TextCategory { Unknown, Dialogue, Menu, Hud, Prompt, Notification, Garbage }
