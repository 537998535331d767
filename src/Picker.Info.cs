namespace ForgeUI;

internal sealed partial class Picker
{
    /// <summary>
    ///     Draws the details box: what the source says of the card in focus, or of the chosen
    ///     slot's own card when no card has focus, with the last pick's warning.
    /// </summary>
    private void Info()
    {
        var box = _window.InfoBox;
        if (box == null || box.WasCollected) return;
        // The window makes a new info box each time it is set up, so the skin is kept per box and
        // made again when the box changes. A box the skin could not be made on is not tried again.
        if (_detailBox != box.Pointer)
        {
            _detail?.Destroy();
            _detail = PickerDetailSkin.On(box);
            _detailBox = box.Pointer;
        }
        // Without a skin the game's own box shows, icon and all.
        if (_detail == null) return;
        // The skin draws its own art; TakeDown turns the game's icon back on.
        if (box.m_infoMainIcon != null) box.m_infoMainIcon.enabled = false;
        // With no slot or no tab there is nothing to describe, so the box shows empty.
        var info = _slot < 0 || _tab < 0 ? new PickerInfo() : Source.Info(_slot, _tab, _focus);
        _detail.Draw(info, _warning);
    }
}
