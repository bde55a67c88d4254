/*
 * Drives a skin editor held in MainWindow fields. LoadSkinEditor fetches access data, server
 * capabilities and the current skin. RenderSkinShell redraws the summary and the editor from those
 * fields, and SetInteractionState enables controls from them. _skinBusy guards loading: a second
 * load started during one returns at once, and all six controls are disabled while the flag is
 * set.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CalreZa;

public partial class MainWindow
{
    private void SetInteractionState()
    {
        // Editing needs a non-empty skin, permission, an online player and an available skin
        // capability; each button then also needs its own capability flag.
        var canMutate = !_skinBusy && _skinState is { Count: > 0 } && _skinAccess.Yes("allowed") && _skinAccess.Yes("playerOnline") && _skinCapability.Yes("available");
        _skinPreview.IsEnabled = canMutate && _skinCapability.Yes("preview");
        _skinApply.IsEnabled = canMutate && _skinCapability.Yes("apply");
        _skinRevert.IsEnabled = canMutate && _skinCapability.Yes("revert");
        // Reset depends only on a snapshot existing, not on permission or online state.
        _skinReset.IsEnabled = !_skinBusy && _skinOriginal is not null;
        _skinReload.IsEnabled = !_skinBusy;
        _skinContent.IsEnabled = !_skinBusy;
    }

    private void RenderSkinShell()
    {
        _skinContent.Children.Clear();
        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Column 0 shows the species, or a placeholder when it is empty; column 1 holds the status
        // card.
        var leftPanel = CardStack203(_skinSpecies.Length > 0 ? _skinSpecies : "Chưa có dinosaur");
        top.Children.Add(Card203(leftPanel));

        var state = CardStack203("CURRENT DINO", _skinAccess.Yes("playerOnline") ? "Dinosaur đang online" : "Dinosaur chưa online");
        state.Children.Add(Label(_skinAccess.Text("membershipName"), 13, true, "#C6ED81"));
        state.Children.Add(Label(_skinAccess.Yes("allowed") ? "Có quyền Edit Skin" : "Chưa có quyền Edit Skin", 13, false, "#E4EBE2"));
        state.Children.Add(Label(_skinCapability.Yes("available") ? "Preview / Apply / Revert: theo quyền backend" : "Chưa có xác nhận hỗ trợ chỉnh skin từ server", 12, false, "#E0B060"));
        var right = Card203(state);
        Grid.SetColumn(right, 1);
        top.Children.Add(right);
        _skinContent.Children.Add(top);

        // Without a skin object the shell stops after the status row; an empty but present object
        // still reaches the editor.
        if (_skinState is null)
        {
            _skinContent.Children.Add(Label("Chưa nhận được skin thật từ game.", 13, color: "#E4EBE2"));
            return;
        }
        RenderSkinEditor207(_skinContent, _skinState);
    }

    private async Task LoadSkinEditor()
    {
        // The flag is set before the first await, so a repeat call during loading returns instead
        // of overlapping.
        if (_skinBusy) return;
        _skinBusy = true; SetInteractionState();
        try
        {
            var access = await api.GetRoute("skinAccess", "/app/api/user/skin/access", "");
            _skinAccess = access;
            _skinSpecies = access.Text("species");
            var bootstrap = await api.Bootstrap();
            // A missing capabilities.skin leaves the default JsonElement in _skinCapability.
            _skinCapability = bootstrap.TryGetProperty("capabilities", out var capabilities) && capabilities.TryGetProperty("skin", out var skinCapability) ? skinCapability : default;
            _skinState = null;
            // The keys are tried in order and the first object-valued one wins; non-object values
            // are skipped.
            foreach (var key in new[] { "skinState", "currentSkin", "current", "state", "skin" })
            {
                if (access.TryGetProperty(key, out var candidate) && candidate.ValueKind == JsonValueKind.Object)
                {
                    _skinState = JsonNode.Parse(candidate.GetRawText())!.AsObject();
                    break;
                }
            }
            // The snapshot is a deep clone, so edits to _skinState leave the copy that reset
            // relies on intact; a null state gives a null snapshot and a disabled reset.
            _skinOriginal = (JsonObject?)_skinState?.DeepClone();
            RenderSkinShell();
            _skinNotice.Text = _skinState is { Count: > 0 } ? "Đã tải skin hiện tại." : "Chưa có skin để chỉnh.";
        }
        catch (Exception ex)
        {
            // On failure the shell is not redrawn, and any fields set before the throw keep their
            // new values.
            _skinNotice.Text = ex.Message;
        }
        finally { _skinBusy = false; SetInteractionState(); }
    }
}
