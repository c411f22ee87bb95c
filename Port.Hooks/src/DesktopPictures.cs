/*
 * Loads photos from a picture folder into the game's custom image manager, turns each chosen photo
 * into a circular masked texture, and runs the creator screen's layout and input, all through
 * reflection on the game's types. Import builds a fresh source list of thumbnails with path-hash
 * IDs and relinks each enabled custom image whose ID still matches. ProcessCustomImage produces
 * the masked texture, and TryDrawPicture uses the SourceTextures and MaskTextures registries to
 * rescale draws into the game's 100-unit image space. Once per frame, UpdateMapperControls folds
 * touch, mouse, keyboard and gamepad input into drags of the mask centre or the size slider, and
 * it calls LayoutMapper before any hit test. Static snapshots of the last layout and the last
 * photo buttons let that per-frame work skip rebuilding when nothing changed.
 */
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using System.Security.Cryptography;
using System.Text;

namespace Port.Hooks;

public static class DesktopPictures
{
    /// <summary>
    /// Thumbnails that Import created and installed. Only textures in this set are disposed when a
    /// later Import replaces the source list.
    /// </summary>
    private static readonly HashSet<Texture2D> OwnedTextures = new();
    /// <summary>
    /// Every thumbnail loaded by Import. TryDrawPicture and ProcessCustomImage treat these as photo
    /// sources, whose long side is mapped to 100 units.
    /// </summary>
    private static readonly HashSet<Texture2D> SourceTextures = new();
    /// <summary>
    /// Masked textures built by ProcessCustomImage, mapped to the extra draw scale from
    /// FitMaskGeometry (1 for non-photo sources). Entries are removed whenever their texture is
    /// disposed.
    /// </summary>
    private static readonly Dictionary<Texture2D, float> MaskTextures = new();
    /// <summary>
    /// Case-insensitive, so ".PNG" and ".Jpg" are accepted as well.
    /// </summary>
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg" };
    private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    /// <summary>
    /// The width and height requested from Texture2D.FromStream for every imported photo.
    /// </summary>
    private const int ThumbnailSize = 400;
    /// <summary>
    /// Caps both the number of pictures Import loads and the number of selected files
    /// CopySelectedPhotos handles.
    /// </summary>
    public const int MaximumPictures = 256;
    public const int MaximumPhotoSelection = 32;
    /// <summary>
    /// Full path, or null when none is configured. Null disables copying and removal, and makes
    /// LoadRememberedFolder fall back to LegacyFolderFile.
    /// </summary>
    private static string? pictureFolder;
    /// <summary>
    /// When set, adds a Remove Photo button and lets Import install an empty list, so the screen
    /// still works with no photos.
    /// </summary>
    private static bool managePhotos;
    /// <summary>
    /// Together with photoItems and photoCount, this is the cache key for LayoutPhotoActions.
    /// photoCount starts at -1, which no real count equals, so the first layout always rebuilds the
    /// buttons.
    /// </summary>
    private static object? photoMapper;
    private static Array? photoItems;
    private static int photoCount = -1;
    /// <summary>
    /// ID to file path for the most recent successful Import. Remove Photo looks up the file to
    /// delete here.
    /// </summary>
    private static readonly Dictionary<string, string> SourceFiles = new(StringComparer.Ordinal);
    /// <summary>
    /// Host callback that returns the paths the player picked. While it is null, no photo buttons
    /// are built, the P key does nothing and photo clicks are left to the game.
    /// </summary>
    public static Func<IReadOnlyList<string>>? PhotoSelectionRequested { get; set; }
    /// <summary>
    /// Read only when pictureFolder is null.
    /// </summary>
    private static string LegacyFolderFile => Path.Combine(DesktopStorage.SaveDirectory, "pictures-folder.txt");
    /// <summary>
    /// The laidOut fields hold the inputs of the last full LayoutMapper pass. When all of them
    /// match the current values, the positioning work is skipped.
    /// </summary>
    private static object? laidOutMapper;
    private static object? laidOutItems;
    private static float laidOutOffset;
    private static float laidOutHeight;
    private static int laidOutIndex = -1;
    private static bool laidOutEnabled;
    /// <summary>
    /// The mapper the input fields below belong to. A different mapper, including null, resets them
    /// all.
    /// </summary>
    private static object? controlledMapper;
    /// <summary>
    /// previousSliderMouse is the pressed state from the previous frame. It provides the press edge
    /// and also decides how long previewDragConsumed survives.
    /// </summary>
    private static bool sliderDragging, previousSliderMouse;
    /// <summary>
    /// Id of the single touch being followed. While it is set, it replaces the mouse pointer.
    /// </summary>
    private static int? mapperTouch;
    /// <summary>
    /// The custom image being dragged, plus the preview centre and menu scale captured when the
    /// drag began. The drag is cancelled if any of these change.
    /// </summary>
    private static object? draggedImage;
    private static Vector2 previousDragPosition;
    private static Vector2 dragPreviewCenter;
    private static float dragMenuScale;
    /// <summary>
    /// Set when a press starts a preview drag. ClickMapperPicture then swallows the click that the
    /// same press would otherwise cause.
    /// </summary>
    private static bool previewDragConsumed;
    /// <summary>
    /// Button states from the previous frame, used for edge detection so a held button acts only
    /// once.
    /// </summary>
    private static bool previousLeftShoulder, previousRightShoulder, previousPhotoKey;

    /// <summary>
    /// Clears only the photo-button cache, so the next layout rebuilds the buttons for the new
    /// folder and mode. The laidOut snapshot is left as it is.
    /// </summary>
    public static void Configure(string? folder, bool managePhotos = false)
    { pictureFolder = string.IsNullOrWhiteSpace(folder) ? null : Path.GetFullPath(folder); DesktopPictures.managePhotos = managePhotos; photoMapper = null; photoItems = null; photoCount = -1; }
    public static bool ImportFolder(object manager, string? folder) => Import(manager, folder);

    /// <summary>
    /// Returns false for textures this class did not make, so the caller draws them as usual.
    /// Example: a 400x300 photo source has scale multiplied by 100/400 = 0.25, which draws its long
    /// side at 100 units.
    /// </summary>
    public static bool TryDrawPicture(SpriteBatch sprite, Texture2D texture, Vector2 position, Rectangle? source, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float depth)
    {
        if (SourceTextures.Contains(texture)) scale *= 100f / Math.Max(texture.Width, texture.Height);
        else if (MaskTextures.TryGetValue(texture, out float authoredScale))
        {
            // A mask is drawn in pixels but addressed in 100-unit coordinates. For a 400-wide
            // texture, pixelsPerUnit is 4: the origin is multiplied by 4 and the scale divided by
            // 4, then multiplied by the authored scale from FitMaskGeometry.
            float pixelsPerUnit = Math.Max(texture.Width, texture.Height) / 100f;
            // A 100x100 source rectangle is one written for 100-unit images, so it is widened to
            // the whole texture.
            if (source is { Width: 100, Height: 100 }) source = new Rectangle(0, 0, texture.Width, texture.Height);
            origin *= pixelsPerUnit; scale = scale / pixelsPerUnit * authoredScale;
        }
        else return false;
        sprite.Draw(texture, position, source, color, rotation, origin, scale, effects, depth);
        return true;
    }

    /// <summary>
    /// Builds a new masked texture from the source's texture and stores it, with the source ID, on
    /// the image, and marks the image enabled. Depends on the fields point, size, ID, texture and
    /// enabled, and on the source's GetTexture method.
    /// </summary>
    public static void ProcessCustomImage(object image, object source, GraphicsDevice device)
    {
        var sourceType = source.GetType(); var texture = (Texture2D)sourceType.GetMethod("GetTexture", InstanceFields)!.Invoke(source, null)!;
        var imageType = image.GetType(); var oldTexture = (Texture2D?)imageType.GetField("texture", InstanceFields)!.GetValue(image);
        // The old mask belongs to this image, so it is unregistered and disposed before it is
        // replaced.
        if (oldTexture != null) { MaskTextures.Remove(oldTexture); oldTexture.Dispose(); }
        var pixels = new Color[texture.Width * texture.Height]; texture.GetData(pixels);
        var point = (Vector2)imageType.GetField("point", InstanceFields)!.GetValue(image)!;
        float size = (float)imageType.GetField("size", InstanceFields)!.GetValue(image)!;
        // Unit space puts the long side at 100. Example: 400x300 gives pixelsPerUnit 4, unitWidth
        // 100 and unitHeight 75.
        float pixelsPerUnit = Math.Max(texture.Width, texture.Height) / 100f;
        float unitWidth = texture.Width / pixelsPerUnit, unitHeight = texture.Height / pixelsPerUnit;
        string? imageId = (string?)imageType.GetField("ID", InstanceFields)!.GetValue(image);
        string? sourceId = (string?)sourceType.GetField("ID", InstanceFields)!.GetValue(source);
        // For photo sources, the centre is reset to the middle when the image was last tied to a
        // different source ID or its point lies outside the unit bounds.
        if (SourceTextures.Contains(texture) && (!string.Equals(imageId, sourceId, StringComparison.Ordinal) || point.X < 0f || point.Y < 0f || point.X >= unitWidth || point.Y >= unitHeight))
        {
            point = new Vector2(unitWidth / 2f, unitHeight / 2f);
            imageType.GetField("point", InstanceFields)!.SetValue(image, point);
        }
        float authoredScale = 1f;
        float radius;
        if (SourceTextures.Contains(texture))
        {
            // The size is clamped to 0..0.5 and written back. FitMaskGeometry then returns the
            // clamped centre, the radius that fits inside the photo, and the draw scale.
            size = Math.Clamp(size, 0f, 0.5f); imageType.GetField("size", InstanceFields)!.SetValue(image, size);
            (point, radius, authoredScale) = FitMaskGeometry(texture.Width, texture.Height, point, size);
            imageType.GetField("point", InstanceFields)!.SetValue(image, point);
        }
        else radius = (0.1f + size) * 100f;
        for (int y = 0; y < texture.Height; y++) for (int x = 0; x < texture.Width; x++)
        {
            var unitPoint = new Vector2(x / pixelsPerUnit, y / pixelsPerUnit);
            // Alpha falls from 1 to 0 over the last 2 units before the radius. Example: radius 30
            // at distance 29 gives (30 - 29) / 2 = 0.5.
            float alpha = Math.Clamp((radius - Vector2.Distance(unitPoint, point)) / 2f, 0f, 1f);
            // Scales the pixel's existing alpha rather than replacing it, so transparency in the
            // source is kept.
            int index = x + y * texture.Width; pixels[index].A = (byte)MathF.Round(pixels[index].A * alpha);
        }
        // A separate texture in the same format. The source thumbnail itself is left untouched.
        var result = new Texture2D(device, texture.Width, texture.Height, false, texture.Format);
        result.SetData(pixels);
        imageType.GetField("texture", InstanceFields)!.SetValue(image, result);
        // Copies the source ID so that Import can match this image to its photo again later.
        imageType.GetField("ID", InstanceFields)!.SetValue(image, sourceId);
        imageType.GetField("enabled", InstanceFields)!.SetValue(image, true);
        MaskTextures.Add(result, authoredScale);
    }

    /// <summary>
    /// Maps the authored radius, where size 0.5 gives 60 units, onto the largest circle that fits
    /// inside the photo. Example 400x300: bounds are (100, 75) and the maximum is 37.5. Size 0.2
    /// gives a desired radius of 30 and an actual radius of 18.75. The centre is clamped to [18.75,
    /// 81.25] x [18.75, 56.25], and the scale is 30 / 18.75 = 1.6. Throws when either dimension is
    /// not positive.
    /// </summary>
    public static (Vector2 Point, float Radius, float Scale) FitMaskGeometry(int width, int height, Vector2 requestedCenter, float size)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        float pixelsPerUnit = Math.Max(width, height) / 100f;
        var bounds = new Vector2(width / pixelsPerUnit, height / pixelsPerUnit);
        float maximumInsideImage = MathF.Min(bounds.X, bounds.Y) / 2f;
        float desiredRadius = (0.1f + Math.Clamp(size, 0f, 0.5f)) * 100f;
        float actualRadius = maximumInsideImage * desiredRadius / 60f;
        return (Vector2.Clamp(requestedCenter, new Vector2(actualRadius), bounds - new Vector2(actualRadius)), actualRadius, desiredRadius / actualRadius);
    }

    /// <summary>
    /// Positions the picture, the slider anchor and the first three menu items for the current
    /// scene size and orientation. It keeps the "use" toggle in step with the current picture every
    /// call, and repeats the positioning only when an input to it changed.
    /// </summary>
    public static void LayoutMapper(object mapper)
    {
        var type = mapper.GetType(); var gameType = type.Assembly.GetType("ZombiesWP7.Game1", true)!;
        float scale = (float)gameType.GetField("MENUSCALE", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        // Menu-unit margin that centres a 600-unit-wide layout. Example: a scene 800 wide at scale
        // 1 gives (800 - 600) / 2 = 100.
        float offset = (DesktopDisplay.SceneSize.X - 600f) / (2f * scale);
        var items = (Array?)type.BaseType!.GetField("item", InstanceFields)!.GetValue(mapper);
        var custom = gameType.GetField("custom", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        int curPic = (int)type.GetField("curPic", InstanceFields)!.GetValue(mapper)!;
        int count = (int)custom.GetType().GetMethod("GetSrcImageCount", InstanceFields)!.Invoke(custom, null)!;
        // Keeps curPic in range, and 0 when there are no pictures, before it is used as an index
        // here and by later calls.
        curPic = Math.Clamp(curPic, 0, Math.Max(0, count - 1));
        type.GetField("curPic", InstanceFields)!.SetValue(mapper, curPic);
        // With a selection callback, the game's items are replaced by the photo buttons, and the
        // returned array is the one stored on the mapper.
        if (PhotoSelectionRequested != null) items = LayoutPhotoActions(mapper, items, count, scale);
        bool enabled = count > 0 && (bool)custom.GetType().GetMethod("GetSrcEnabled", InstanceFields)!.Invoke(custom, [curPic])!;
        // Item 2 is the toggle whose checked state mirrors whether the current picture is enabled.
        // It is set before the early return so it is updated every frame.
        if (count > 0 && items != null && items.Length >= 3)
            items.GetValue(2)!.GetType().GetField("ischecked", InstanceFields)!.SetValue(items.GetValue(2), enabled);
        if (laidOutMapper == mapper && laidOutItems == items && laidOutOffset == offset && laidOutHeight == DesktopDisplay.SceneSize.Y && laidOutIndex == curPic && laidOutEnabled == enabled) return;
        // Landscape anchors. The picture's x moves from 240 to 150 when the current picture is
        // enabled.
        type.GetField("orig", InstanceFields)!.SetValue(mapper, new Vector2((enabled ? 150 : 240) + offset, 190));
        type.GetField("rOrig", InstanceFields)!.SetValue(mapper, new Vector2(330 + offset, 190));
        bool portrait = DesktopDisplay.SceneSize.Y > DesktopDisplay.SceneSize.X;
        float centerX = DesktopDisplay.SceneSize.X / (2f * scale);
        float renderY = DesktopDisplay.SceneSize.Y * 0.35f / scale;
        // Portrait stacks the picture and the slider anchor in the centre column, at 35% and 63%
        // of the scene height.
        if (portrait)
        {
            type.GetField("orig", InstanceFields)!.SetValue(mapper, new Vector2(centerX, renderY));
            type.GetField("rOrig", InstanceFields)!.SetValue(mapper, new Vector2(centerX, DesktopDisplay.SceneSize.Y * 0.63f / scale));
        }
        if (count > 0 && items != null)
        {
            // One slot each for the first three items. In the photo layout these are "<", ">" and
            // "use".
            var positions = portrait
                ? new[] { new Vector2(30 + offset, renderY), new Vector2(450 + offset, renderY), new Vector2(centerX, DesktopDisplay.SceneSize.Y * 0.83f / scale) }
                : new[] { new Vector2(30 + offset, 180), new Vector2(450 + offset, 180), new Vector2(240 + offset, 280) };
            // Min lets an item array with fewer than three entries be laid out without an index
            // error.
            for (int index = 0; index < Math.Min(items.Length, positions.Length); index++)
            {
                var item = items.GetValue(index)!;
                item.GetType().GetField("loc", InstanceFields)!.SetValue(item, positions[index]);
                item.GetType().GetField("tiltLoc", InstanceFields)!.SetValue(item, positions[index]);
            }
        }
        // The snapshot is taken only after the positions are written, so the early return can
        // trust it.
        laidOutMapper = mapper; laidOutItems = items; laidOutOffset = offset; laidOutHeight = DesktopDisplay.SceneSize.Y; laidOutIndex = curPic; laidOutEnabled = enabled;
    }

    /// <summary>
    /// Per-frame input for the creator screen. Touch replaces the mouse, P opens the photo picker,
    /// a press on the slider starts a slider drag, and a press on the preview circle starts a
    /// centre drag. Shoulder buttons and the right stick change the size.
    /// </summary>
    public static void UpdateMapperControls(object? mapper, Vector2? pointer, bool mousePressed, GamePadState pad, float frameTime, TouchCollection native = default)
    {
        if (controlledMapper != mapper)
            (controlledMapper, sliderDragging, previousSliderMouse, mapperTouch, draggedImage, previewDragConsumed, previousLeftShoulder, previousRightShoulder) = (mapper, false, false, null, null, false, false, false);
        // Clearing the key state means a P that is still held when a mapper appears does not count
        // as a fresh press.
        if (mapper == null) { previousPhotoKey = false; return; }
        // Adopts the first pressed or moved touch. Other touches are ignored until that one ends.
        foreach (var touch in native)
            if (mapperTouch == null && touch.State is TouchLocationState.Pressed or TouchLocationState.Moved) mapperTouch = touch.Id;
        // While a touch is followed, the mouse arguments are ignored. Once the touch is no longer
        // pressed or moved, it is released and the mouse takes over on later frames.
        if (mapperTouch is { } activeTouchId)
        {
            pointer = null; mousePressed = false;
            foreach (var touch in native) if (touch.Id == activeTouchId && touch.State is TouchLocationState.Pressed or TouchLocationState.Moved) { pointer = touch.Position; mousePressed = true; break; }
            if (!mousePressed) mapperTouch = null;
        }
        bool photoKey = Keyboard.GetState().IsKeyDown(Keys.P);
        // Acts on the press edge only, so holding P opens the picker once.
        if (photoKey && !previousPhotoKey && PhotoSelectionRequested != null) RequestPhotos(mapper);
        previousPhotoKey = photoKey;
        // Layout runs before any hit test, so positions match the current scene size.
        LayoutMapper(mapper);
        // Because previousSliderMouse still holds the last pressed state, the flag survives the
        // frame on which the button is released. It clears on the frame after that.
        previewDragConsumed = previousSliderMouse && previewDragConsumed;
        // On the press edge, the slider wins. Otherwise a press within 58.5 menu units of the
        // preview centre starts a drag of the mask centre.
        if (mousePressed && !previousSliderMouse && pointer is { } startPointer)
        {
            if (SliderHit(mapper, startPointer)) sliderDragging = true;
            else if (PreviewImage(mapper) is var preview and not null && Vector2.DistanceSquared(startPointer, preview.Value.Center) <= MathF.Pow(58.5f * preview.Value.MenuScale, 2f))
                (draggedImage, previousDragPosition, dragPreviewCenter, dragMenuScale, previewDragConsumed) = (preview.Value.CustomImage, startPointer, preview.Value.Center, preview.Value.MenuScale, true);
        }
        // Releasing ends both kinds of drag.
        if (!mousePressed) (sliderDragging, draggedImage) = (false, null);
        previousSliderMouse = mousePressed;
        // The drag is dropped if the preview now shows a different image or has moved or rescaled,
        // since the stored centre and scale would no longer apply.
        if (draggedImage != null && pointer is { } currentPointer)
        {
            var currentPreview = PreviewImage(mapper);
            if (currentPreview == null || !ReferenceEquals(currentPreview.Value.CustomImage, draggedImage) || currentPreview.Value.Center != dragPreviewCenter || currentPreview.Value.MenuScale != dragMenuScale)
                draggedImage = null;
            else
            {
                var imageType = currentPreview.Value.CustomImage.GetType();
                var pointField = imageType.GetField("point", InstanceFields)!;
                var point = (Vector2)pointField.GetValue(currentPreview.Value.CustomImage)!;
                // The centre moves against the pointer, so the photo follows the finger. Example:
                // the pointer moves +10 px with imageScale 2, and point.X falls by 5 units,
                // clamped by FitMaskGeometry.
                var moved = FitMaskGeometry(currentPreview.Value.Texture.Width, currentPreview.Value.Texture.Height,
                    point - (currentPointer - previousDragPosition) / currentPreview.Value.ImageScale, currentPreview.Value.Size).Point;
                // Updated even when the move was clamped, so motion past an edge does not build
                // up.
                previousDragPosition = currentPointer;
                // Moves under 0.001 units are ignored, which avoids rebuilding the mask for
                // jitter.
                if (Vector2.DistanceSquared(point, moved) > 0.000001f)
                {
                    pointField.SetValue(currentPreview.Value.CustomImage, moved);
                    currentPreview.Value.Custom.GetType().GetMethod("ProcessCustom", InstanceFields)!.Invoke(currentPreview.Value.Custom, [currentPreview.Value.Index]);
                    SetPhotoInfo(mapper, "Drag the circle to position your photo. Use the slider to zoom.");
                }
            }
        }
        // During a slider drag the size follows the pointer even when the pointer leaves the bar.
        if (sliderDragging && pointer is { } location) SetSliderSize(mapper, location);
        bool left = pad.Buttons.LeftShoulder == ButtonState.Pressed, right = pad.Buttons.RightShoulder == ButtonState.Pressed;
        // Each new shoulder press steps the size by 0.02: right increases it, left decreases it.
        float padSize = (right && !previousRightShoulder ? .02f : 0) - (left && !previousLeftShoulder ? .02f : 0);
        previousLeftShoulder = left; previousRightShoulder = right;
        float stick = pad.ThumbSticks.Right.X;
        // The stick has a 0.2 dead zone and changes the size by up to 0.4 per second. The frame
        // time is capped at 0.05, so one frame changes at most 0.02. Example: full stick over
        // 0.016 s gives 0.0064.
        if (MathF.Abs(stick) > .2f) padSize += stick * .4f * Math.Clamp(frameTime, 0, .05f);
        if (padSize != 0) AdjustSliderSize(mapper, padSize);
    }
    /// <summary>
    /// Describes the enabled current picture as drawn in the preview. The centre is in screen
    /// pixels. ImageScale converts pointer pixels into image units, combining GetScale, 1.17, the
    /// menu scale and the mask scale. Returns null when the index is out of range, the picture is
    /// disabled, or its image or texture is missing.
    /// </summary>
    private static (object Custom, int Index, object CustomImage, Texture2D Texture, Vector2 Center, float MenuScale, float ImageScale, float Size)? PreviewImage(object mapper)
    {
        var type = mapper.GetType(); var gameType = type.Assembly.GetType("ZombiesWP7.Game1", true)!;
        var custom = gameType.GetField("custom", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        int index = (int)type.GetField("curPic", InstanceFields)!.GetValue(mapper)!, count = (int)custom.GetType().GetMethod("GetSrcImageCount", InstanceFields)!.Invoke(custom, null)!;
        if (index < 0 || index >= count || !(bool)custom.GetType().GetMethod("GetSrcEnabled", InstanceFields)!.Invoke(custom, [index])!) return null;
        var image = custom.GetType().GetMethod("GetCustomImageFromSrcIdx", InstanceFields)!.Invoke(custom, [index]);
        var texture = (Texture2D?)custom.GetType().GetMethod("GetSrcTexture", InstanceFields)!.Invoke(custom, [index]);
        if (image == null || texture == null) return null;
        float menuScale = (float)gameType.GetField("MENUSCALE", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        float authoredSize = (float)image.GetType().GetField("size", InstanceFields)!.GetValue(image)!;
        float maskScale = FitMaskGeometry(texture.Width, texture.Height, Vector2.Zero, authoredSize).Scale;
        float imageScale = (float)image.GetType().GetMethod("GetScale", InstanceFields)!.Invoke(image, null)! * 1.17f * menuScale * maskScale;
        var center = ((Vector2)type.GetField("rOrig", InstanceFields)!.GetValue(mapper)! + new Vector2(0, -20)) * menuScale;
        return (custom, index, image, texture, center, menuScale, imageScale, authoredSize);
    }
    /// <summary>
    /// Rebuilds the photo buttons only when the mapper, the item array or the picture count
    /// changed. After a rebuild the mapper holds the new array, so the next call passes that same
    /// array back and hits the cache.
    /// </summary>
    private static Array LayoutPhotoActions(object mapper, Array? items, int count, float scale)
    {
        var type = mapper.GetType(); var baseType = type.BaseType!;
        var itemType = baseType.GetField("item", InstanceFields)!.FieldType.GetElementType()!;
        float centerX = DesktopDisplay.SceneSize.X / (2f * scale);
        bool portrait = DesktopDisplay.SceneSize.Y > DesktopDisplay.SceneSize.X;
        float y = portrait ? DesktopDisplay.SceneSize.Y * .2f / scale : 85;
        if (photoMapper != mapper || photoItems != items || photoCount != count)
        {
            // With no pictures, only "Choose Photos" is shown. Otherwise the arrows and "use" come
            // first, so that LayoutMapper's three slots fit them.
            string[] labels = count == 0 ? ["Choose Photos"] :
                managePhotos ? ["<", ">", "use", "Add Photos", "Remove Photo"] : ["<", ">", "use", "Add Photos"];
            items = Array.CreateInstance(itemType, labels.Length);
            for (int index = 0; index < labels.Length; index++)
            {
                // Arrows get 1f and the other buttons 0.55f. The "use" item is built with the
                // four-argument constructor.
                object item = index == 2 && count > 0
                    ? Activator.CreateInstance(itemType, labels[index], Vector2.Zero, 0.8f, 1)!
                    : Activator.CreateInstance(itemType, labels[index], Vector2.Zero, index < 2 && count > 0 ? 1f : 0.55f)!;
                items.SetValue(item, index);
            }
            baseType.GetField("item", InstanceFields)!.SetValue(mapper, items);
            // Also resets the mapper's info line for the new state.
            type.GetField("havePics", InstanceFields)!.SetValue(mapper, count > 0);
            baseType.GetField("infos", InstanceFields)!.SetValue(mapper, count == 0
                ? new[] { new StringBuilder("Choose photos to create your own zombies.") }
                : new[] { new StringBuilder("Tap a photo to use it. Drag the circle to reposition.") });
            (photoMapper, photoItems, photoCount) = (mapper, items, count);
        }
        // Only the photo buttons are placed here. The first three items are placed by
        // LayoutMapper.
        for (int index = count == 0 ? 0 : 3; index < items!.Length; index++)
        {
            // With managePhotos, Add Photos sits 100 units left of centre and Remove Photo 100
            // units right.
            var position = count == 0 ? new Vector2(centerX, DesktopDisplay.SceneSize.Y * .45f / scale) :
                new Vector2(centerX + (managePhotos ? (index == 3 ? -100 : 100) : 0), y);
            var item = items.GetValue(index)!;
            itemType.GetField("loc", InstanceFields)!.SetValue(item, position);
            itemType.GetField("tiltLoc", InstanceFields)!.SetValue(item, position);
        }
        return items;
    }
    /// <summary>
    /// Catches presses on this class's own photo buttons and sends them through the mapper's Click,
    /// which reaches HandleMapperClick. The item must belong to the current photoItems array.
    /// </summary>
    public static bool TryClickPhotoAction(object item, Vector2 position, object mapper)
    {
        if (photoMapper != mapper || photoItems == null || PhotoSelectionRequested == null) return false;
        string text = (string)item.GetType().GetField("text", InstanceFields)!.GetValue(item)!;
        if (text is not ("Choose Photos" or "Add Photos" or "Remove Photo") || !photoItems.Cast<object>().Any(candidate => candidate == item)) return false;
        float scale = (float)mapper.GetType().Assembly.GetType("ZombiesWP7.Game1", true)!.GetField("MENUSCALE", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        var center = (Vector2)item.GetType().GetField("tiltLoc", InstanceFields)!.GetValue(item)! * scale;
        // The hit box is 115 or 92 by 18 menu units from the button centre, scaled to pixels.
        bool hit = MenuNavigation.HitTest(position, center, (text == "Choose Photos" ? 115 : 92) * scale, 18 * scale);
        if (!hit) return false;
        mapper.GetType().GetMethod("Click", InstanceFields)!.Invoke(mapper, [text]);
        return true;
    }
    /// <summary>
    /// Guard at the start of CustomMapper.Click. The photo labels that TryClickPhotoAction sends
    /// through Click are handled here and return true, which skips the game's Click; any other text
    /// returns false. Remove Photo deletes the current photo's copy from the picture folder and
    /// reloads the list.
    /// </summary>
    public static bool HandleMapperClick(object mapper, string text)
    {
        if (photoMapper != mapper || PhotoSelectionRequested == null || text is not ("Choose Photos" or "Add Photos" or "Remove Photo")) return false;
        // Both "Choose Photos" and "Add Photos" open the picker.
        if (text != "Remove Photo") { RequestPhotos(mapper); return true; }
        var custom = mapper.GetType().Assembly.GetType("ZombiesWP7.Game1", true)!.GetField("custom", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        var sources = (IList)custom.GetType().GetField("srcImages", InstanceFields)!.GetValue(custom)!;
        int curPic = (int)mapper.GetType().GetField("curPic", InstanceFields)!.GetValue(mapper)!;
        // Still returns true when there is nothing to remove, so the game's Click never sees these
        // labels.
        if (curPic < 0 || curPic >= sources.Count || pictureFolder == null) return true;
        string id = (string)sources[curPic]!.GetType().GetField("ID", InstanceFields)!.GetValue(sources[curPic])!;
        // Only copies inside the picture folder are deleted, never a photo in a folder the player
        // pointed at.
        if (!SourceFiles.TryGetValue(id, out string? file) || !file.StartsWith(Path.TrimEndingDirectorySeparator(pictureFolder) + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return true;
        try
        {
            File.Delete(file);
            // Reloads the folder. Custom settings are reapplied only when Import installed a list,
            // which it does not when the folder ends up empty and managePhotos is off.
            if (Import(custom, pictureFolder)) DesktopStorage.ReapplyCustom(custom);
            LayoutMapper(mapper); SetPhotoInfo(mapper, "Removed the photo.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { Trace.TraceWarning("Creator photo removal failed: " + exception.Message); SetPhotoInfo(mapper, "Could not remove the photo. Please try again."); }
        return true;
    }
    /// <summary>
    /// Runs the host picker synchronously and copies the chosen files. It reloads and relays out
    /// only when something was copied. IO, access and data errors are logged and shown in the info
    /// line.
    /// </summary>
    private static void RequestPhotos(object mapper)
    {
        try
        {
            int added = CopySelectedPhotos(PhotoSelectionRequested!());
            if (added > 0 && pictureFolder != null)
            {
                var gameType = mapper.GetType().Assembly.GetType("ZombiesWP7.Game1", true)!;
                object? custom = gameType.GetField("custom", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null);
                if (Import(custom!, pictureFolder)) DesktopStorage.ReapplyCustom(custom!);
                LayoutMapper(mapper); SetPhotoInfo(mapper, $"Added {added} creator photos.");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        { Trace.TraceWarning("Creator photo selection failed: " + exception.Message); SetPhotoInfo(mapper, "Could not add photos. Please try again."); }
    }

    /// <summary>
    /// Replaces the mapper's info lines with the single given message.
    /// </summary>
    private static void SetPhotoInfo(object mapper, string message) =>
        mapper.GetType().BaseType!.GetField("infos", InstanceFields)!.SetValue(mapper, new[] { new StringBuilder(message) });

    /// <summary>
    /// The slider bar is a box 58 by 18 menu units from a point 60 units below rOrig.
    /// </summary>
    private static bool SliderHit(object mapper, Vector2 position)
    {
        var type = mapper.GetType();
        float scale = (float)type.Assembly.GetType("ZombiesWP7.Game1", true)!.GetField("MENUSCALE", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        var sliderPosition = ((Vector2)type.GetField("rOrig", InstanceFields)!.GetValue(mapper)! + new Vector2(0, 60)) * scale;
        return MathF.Abs(position.X - sliderPosition.X) <= 58 * scale && MathF.Abs(position.Y - sliderPosition.Y) <= 18 * scale;
    }

    private static bool SetSliderSize(object mapper, Vector2 position)
    {
        // Returns false when the position is off the bar and no drag is active, so the caller can
        // test other targets.
        if (!SliderHit(mapper, position) && !sliderDragging) return false;
        var type = mapper.GetType();
        float scale = (float)type.Assembly.GetType("ZombiesWP7.Game1", true)!.GetField("MENUSCALE", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        var sliderPosition = ((Vector2)type.GetField("rOrig", InstanceFields)!.GetValue(mapper)! + new Vector2(0, 60)) * scale;
        // Maps -50..+50 menu units from the bar centre onto sizes 0..0.5. Example: the centre
        // gives (0 + 50) / 200 = 0.25; +50 gives 0.5; anything beyond is clamped.
        float size = Math.Clamp((((position.X - sliderPosition.X) / scale) + 50) / 200, 0, .5f);
        ApplySliderSize(mapper, size);
        return true;
    }

    /// <summary>
    /// Nudges the current image's size by a relative amount, staying within 0..0.5.
    /// </summary>
    private static void AdjustSliderSize(object mapper, float change)
    {
        var type = mapper.GetType();
        var gameType = type.Assembly.GetType("ZombiesWP7.Game1", true)!;
        var custom = gameType.GetField("custom", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        int index = (int)type.GetField("curPic", InstanceFields)!.GetValue(mapper)!;
        if (index < 0 || index >= (int)custom.GetType().GetMethod("GetSrcImageCount", InstanceFields)!.Invoke(custom, null)!) return;
        if (!(bool)custom.GetType().GetMethod("GetSrcEnabled", InstanceFields)!.Invoke(custom, [index])!) return;
        var image = custom.GetType().GetMethod("GetCustomImageFromSrcIdx", InstanceFields)!.Invoke(custom, [index]);
        if (image == null) return;
        float size = (float)image.GetType().GetField("size", InstanceFields)!.GetValue(image)!;
        ApplySliderSize(mapper, Math.Clamp(size + change, 0, .5f));
    }

    /// <summary>
    /// Writes the size only for an enabled, valid current picture, then asks the manager to rebuild
    /// that index.
    /// </summary>
    private static void ApplySliderSize(object mapper, float size)
    {
        var type = mapper.GetType();
        var gameType = type.Assembly.GetType("ZombiesWP7.Game1", true)!;
        var custom = gameType.GetField("custom", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        int index = (int)type.GetField("curPic", InstanceFields)!.GetValue(mapper)!;
        if (index < 0 || index >= (int)custom.GetType().GetMethod("GetSrcImageCount", InstanceFields)!.Invoke(custom, null)!) return;
        if (!(bool)custom.GetType().GetMethod("GetSrcEnabled", InstanceFields)!.Invoke(custom, [index])!) return;
        var image = custom.GetType().GetMethod("GetCustomImageFromSrcIdx", InstanceFields)!.Invoke(custom, [index]);
        if (image == null) return;
        var sizeField = image.GetType().GetField("size", InstanceFields)!;
        // Changes under 0.0005 are ignored, so a held stick or slider does not rebuild the mask
        // every frame.
        if (MathF.Abs((float)sizeField.GetValue(image)! - size) < .0005f) return;
        sizeField.SetValue(image, size);
        custom.GetType().GetMethod("ProcessCustom", InstanceFields)!.Invoke(custom, [index]);
        type.BaseType!.GetField("infos", InstanceFields)!.SetValue(mapper, new[] { new StringBuilder("Drag the circle to position your photo. Use the slider to zoom.") });
    }

    /// <summary>
    /// Returns true when the click was used. A press that started a preview drag is swallowed, and
    /// slider hits are tested before the picture.
    /// </summary>
    public static bool ClickMapperPicture(object mapper, Vector2 position)
    {
        if (controlledMapper == mapper && previewDragConsumed) return true;
        LayoutMapper(mapper);
        var type = mapper.GetType(); var gameType = type.Assembly.GetType("ZombiesWP7.Game1", true)!;
        const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        var custom = gameType.GetField("custom", all)!.GetValue(null)!;
        int curPic = (int)type.GetField("curPic", InstanceFields)!.GetValue(mapper)!;
        var texture = (Texture2D?)custom.GetType().GetMethod("GetSrcTexture", InstanceFields)!.Invoke(custom, [curPic]);
        if (texture == null) return false;
        float scale = (float)gameType.GetField("MENUSCALE", all)!.GetValue(null)!;
        if (SetSliderSize(mapper, position)) return true;
        var center = (Vector2)type.GetField("orig", InstanceFields)!.GetValue(mapper)! * scale;
        float pixelsPerUnit = Math.Max(texture.Width, texture.Height) / 100f;
        // The picture's hit box is 0.75 of its unit size on each side of orig. Example 400x300 at
        // scale 1: 75 by 56.25 px.
        float x = texture.Width / pixelsPerUnit * .75f * scale, y = texture.Height / pixelsPerUnit * .75f * scale;
        if (MathF.Abs(position.X - center.X) > x || MathF.Abs(position.Y - center.Y) > y) return false;
        // Clicking a disabled picture acts like "use" and enables it.
        if (!(bool)custom.GetType().GetMethod("GetSrcEnabled", InstanceFields)!.Invoke(custom, [curPic])!)
        {
            type.GetMethod("Click", InstanceFields)!.Invoke(mapper, ["use"]);
            return true;
        }
        var image = custom.GetType().GetMethod("GetCustomImageFromSrcIdx", InstanceFields)!.Invoke(custom, [curPic]);
        if (image == null) return false;
        // Dividing by 1.5 undoes the 0.75 half-extent, so the edge of the hit box maps to the edge
        // of the bounds. Example: 75 px right of centre gives 50 units, so point.X is 50 + 50 =
        // 100.
        var delta = (position - center) / (1.5f * scale);
        var bounds = new Vector2(texture.Width / pixelsPerUnit, texture.Height / pixelsPerUnit);
        var point = Vector2.Clamp(bounds / 2 + delta, Vector2.Zero, bounds);
        image.GetType().GetField("point", InstanceFields)!.SetValue(image, point);
        custom.GetType().GetMethod("ProcessCustom", InstanceFields)!.Invoke(custom, [curPic]);
        type.BaseType!.GetField("infos", InstanceFields)!.SetValue(mapper, new[] { new StringBuilder("Monster mask positioned. Click USE to remove it.") });
        return true;
    }

    /// <summary>
    /// Runs only when the manager has no source pictures yet. The configured folder is preferred
    /// over the folder named in the legacy file.
    /// </summary>
    public static void LoadRememberedFolder(object manager)
    {
        if ((int)manager.GetType().GetMethod("GetSrcImageCount", InstanceFields)!.Invoke(manager, null)! > 0) return;
        try
        {
            string? folder = pictureFolder ?? (File.Exists(LegacyFolderFile) ? File.ReadAllText(LegacyFolderFile).Trim() : null);
            if (!string.IsNullOrWhiteSpace(folder) && Import(manager, folder)) DesktopStorage.ReapplyCustom(manager);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { Trace.TraceWarning("Could not load picture folder: " + exception.Message); }
    }

    /// <summary>
    /// Replaces the manager's source list with thumbnails from the folder. Returns false, leaving
    /// the manager unchanged, when the folder is missing, or when nothing loaded and managePhotos
    /// is off.
    /// </summary>
    private static bool Import(object manager, string? folder)
    {
        if (!Directory.Exists(folder)) return false;
        var managerType = manager.GetType();
        var sourceField = managerType.GetField("srcImages", InstanceFields)!;
        var device = (GraphicsDevice?)managerType.GetField("gd", InstanceFields)!.GetValue(manager);
        var source = (IList)Activator.CreateInstance(sourceField.FieldType)!;
        var imageType = sourceField.FieldType.GenericTypeArguments[0];
        var imageCtor = imageType.GetConstructor([typeof(string), typeof(Texture2D)])!;
        var indexField = imageType.GetField("imgIdx", InstanceFields)!;
        var idField = imageType.GetField("ID", InstanceFields)!;
        var textureField = imageType.GetField("texture", InstanceFields)!;
        var loadedTextures = new List<Texture2D>();
        var loadedSources = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // Recursive and skips folders it cannot read. Sorting by path keeps the order of
            // sources the same from one run to the next.
            var files = Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                                 .Where(file => Extensions.Contains(Path.GetExtension(file))).OrderBy(file => file, StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                if (source.Count == MaximumPictures) break;
                try
                {
                    // Files over 32 MiB are skipped without being read.
                    if (new FileInfo(file).Length > 32L * 1024 * 1024) continue;
                    using var stream = File.OpenRead(file);
                    Texture2D texture = Texture2D.FromStream(device!, stream, ThumbnailSize, ThumbnailSize, false);
                    loadedTextures.Add(texture); SourceTextures.Add(texture);
                    // The ID is a lowercase SHA-256 hex of the upper-cased full path with a
                    // "file:" prefix. The same file therefore gets the same ID in each run,
                    // whatever the case of its path, which is how saved custom images find their
                    // photo again.
                    string id = "file:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(file).ToUpperInvariant()))).ToLowerInvariant();
                    source.Add(imageCtor.Invoke([id, texture]));
                    loadedSources[id] = file;
                }
                catch (Exception exception) { Trace.TraceWarning($"Skipping picture {file}: {exception.Message}"); }
            }
            if (source.Count == 0 && !managePhotos) return false;
            var previousSource = (IList?)sourceField.GetValue(manager);
            sourceField.SetValue(manager, source);
            // SourceFiles is replaced only once the new list is installed, so it matches the
            // sources the game sees.
            SourceFiles.Clear();
            foreach (var entry in loadedSources) SourceFiles.Add(entry.Key, entry.Value);
            var customImages = (Array)managerType.GetField("customImg", InstanceFields)!.GetValue(manager)!;
            // Each enabled custom image is relinked by ID. One whose photo is gone is disabled,
            // and its mask texture is released.
            foreach (object customImage in customImages)
            {
                var customType = customImage.GetType();
                if (!(bool)customType.GetField("enabled", InstanceFields)!.GetValue(customImage)!) continue;
                string customId = (string)customType.GetField("ID", InstanceFields)!.GetValue(customImage)!;
                int match = -1;
                for (int index = 0; index < source.Count; index++)
                    if (string.Equals(customId, (string)idField.GetValue(source[index])!, StringComparison.Ordinal)) { match = index; break; }
                if (match < 0)
                {
                    customType.GetField("enabled", InstanceFields)!.SetValue(customImage, false);
                    if (customType.GetField("texture", InstanceFields)!.GetValue(customImage) is Texture2D oldTexture)
                    {
                        MaskTextures.Remove(oldTexture); oldTexture.Dispose();
                        customType.GetField("texture", InstanceFields)!.SetValue(customImage, null);
                    }
                    continue;
                }
                // Links both ways, from source to custom slot and from custom image to source
                // index, then rebuilds the image against its new thumbnail.
                int customIndex = Array.IndexOf(customImages, customImage);
                indexField.SetValue(source[match], customIndex);
                customType.GetField("srcIdx", InstanceFields)!.SetValue(customImage, match);
                customType.GetMethod("Process", InstanceFields)!.Invoke(customImage, [source[match], device]);
            }
            managerType.GetMethod("SetGameCustomMap", InstanceFields)!.Invoke(manager, null);
            // Old thumbnails are disposed only after the new list is live, and only those this
            // class owns.
            if (previousSource != null)
            {
                foreach (object entry in previousSource)
                    if (textureField.GetValue(entry) is Texture2D texture && OwnedTextures.Remove(texture)) { SourceTextures.Remove(texture); texture.Dispose(); }
            }
            // New textures become owned only on success, so a failed import never disposes them on
            // a later pass.
            foreach (Texture2D texture in loadedTextures) OwnedTextures.Add(texture);
            Trace.TraceInformation($"Imported {source.Count} creator pictures from {folder}.");
            return true;
        }
        finally
        {
            // When nothing was installed, the textures loaded here are freed.
            if (source.Count == 0)
                foreach (Texture2D texture in loadedTextures) texture.Dispose();
        }
    }

    /// <summary>
    /// Copies the chosen files into the picture folder, named by the SHA-256 of their contents, so
    /// the same photo picked twice is stored once. The count includes files that were already
    /// present. Unsupported, missing, empty and over-32-MiB files are skipped.
    /// </summary>
    private static int CopySelectedPhotos(IReadOnlyList<string> selected)
    {
        if (pictureFolder == null || selected.Count == 0) return 0;
        Directory.CreateDirectory(pictureFolder);
        int copied = 0;
        foreach (string source in selected.Take(MaximumPictures))
        {
            if (!Extensions.Contains(Path.GetExtension(source))) continue;
            var info = new FileInfo(source);
            if (!info.Exists || info.Length > 32L * 1024 * 1024 || info.Length == 0) continue;
            using var hashStream = info.OpenRead();
            string hash = Convert.ToHexString(SHA256.HashData(hashStream)).ToLowerInvariant();
            string destination = Path.Combine(pictureFolder, hash + info.Extension.ToLowerInvariant());
            if (!File.Exists(destination)) File.Copy(source, destination);
            copied++;
        }
        return copied;
    }
}
