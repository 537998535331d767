namespace ForgeUI;

public sealed partial class GameInteraction
{
	/// <summary>
	/// Re-reads the prompt and message pieces when the interaction layer is
	/// not the one they were read from, so hooks and polls always compare
	/// against the current pieces.
	/// </summary>
	private void Find()
	{
		var layer = GuiManager.InteractionLayer;

		// A missing or collected layer reads as zero, so the pieces are dropped once and found
		// again when a new layer comes.
		nint pointer = layer == null || layer.WasCollected ? IntPtr.Zero : layer.Pointer;
		if (pointer == _layerPointer) return;

		_layerPointer = pointer;
		_prompt = pointer == IntPtr.Zero ? null : layer.m_interactPrompt;
		_message = pointer == IntPtr.Zero ? null : layer.m_message;

		_promptPointer = Piece(_prompt, out _promptObject, out _promptBar, out _promptBarObject, out _promptBarFull);
		_messagePointer = Piece(_message, out _messageObject, out _messageBar, out _messageBarObject, out _messageBarFull);
	}
}
