/*
 * Produces a 64×64 PNG avatar for an account and sets it on the account as a XAML image.
 * LoadAvatarAsync gets skin bytes from GetSkinBytesAsync. For non-Microsoft accounts these come
 * from a local file; for Microsoft accounts they come from a download cached per account ID for a
 * day. BuildFace crops and enlarges the face, and BuildDefaultFace is used whenever the bytes or
 * the crop are missing. CreateBitmapImageAsync turns either PNG into an ImageSource, and
 * RefreshAvatarAsync deletes the cached file first so the next load has to download again.
 */
using MicLauncher.Models;
using Microsoft.UI.Xaml.Media;

namespace MicLauncher.Services;

/// <summary>
/// 玩家皮肤头像。皮肤自身布局：面部 UV 位于 (8,8)-(24,16) 与叠加层 (40,8)-(56,16)，
/// 64×32 旧版与 64×64 新版共用此坐标，故统一只依赖面部区域裁剪与叠加。
/// </summary>
public sealed class SkinService
{
    /// <summary>
    /// Each Microsoft account's skin is cached here as its Id plus .png, the same path
    /// RefreshAvatarAsync deletes.
    /// </summary>
    private readonly string _cacheDir = Path.Combine(ConfigService.CacheDirectory, "skins");

    /// <summary>
    /// 加载某个账号的皮肤头像并写入账号对象。皮肤缺失或算法失败时使用由用户名确定的
    /// 像素风默认头像，保证界面始终有头像。
    /// </summary>
    public async Task<bool> LoadAvatarAsync(Account account)
    {
        try
        {
            // Null here means no usable local skin, no URL, or a failed download with no cached
            // copy.
            var bytes = await GetSkinBytesAsync(account);
            if (bytes is not null)
            {
                // BuildFace returns null for undecodable or too-small images, which also sends
                // control to the default face below.
                var face = BuildFace(bytes);
                if (face is not null)
                {
                    account.Avatar = await CreateBitmapImageAsync(face);
                    // True only when the avatar comes from a real skin; every fallback path
                    // returns false.
                    return true;
                }
            }
            account.Avatar = await CreateBitmapImageAsync(BuildDefaultFace(account.Name));
            return false;
        }
        catch (Exception ex)
        {
            // 个别图片解码器在某些机器上会失败，这种情况回落到默认像素头像
            Log.Warn("加载皮肤头像失败", ex);
            // Building the fallback can itself throw, so it is wrapped again; on a second failure
            // Avatar keeps whatever value it had.
            try { account.Avatar = await CreateBitmapImageAsync(BuildDefaultFace(account.Name)); }
            catch { /* 保留默认外观 */ }
            return false;
        }
    }

    /// <summary>清除缓存后重新下载皮肤并生成头像（用户手动刷新用）。</summary>
    public async Task<bool> RefreshAvatarAsync(Account account)
    {
        try
        {
            // Must match the file name used in GetSkinBytesAsync; removing the file skips the
            // one-day freshness check, so LoadAvatarAsync downloads again.
            var cached = Path.Combine(_cacheDir, account.Id + ".png");
            if (File.Exists(cached)) File.Delete(cached);
        }
        catch { /* 旧会话头像仍可继续使用 */ }
        return await LoadAvatarAsync(account);
    }

    /// <summary>优先读本地皮肤文件，其次下载微软账号皮肤（按 ID 缓存至磁盘）。</summary>
    private async Task<byte[]?> GetSkinBytesAsync(Account account)
    {
        // A local skin path is honoured only for non-Microsoft accounts and only if the file still
        // exists; otherwise such accounts get null at the next check.
        if (!account.IsMicrosoft && !string.IsNullOrWhiteSpace(account.SkinPath) && File.Exists(account.SkinPath))
            return await File.ReadAllBytesAsync(account.SkinPath);

        if (!account.IsMicrosoft || string.IsNullOrWhiteSpace(account.SkinUrl))
            return null;

        Directory.CreateDirectory(_cacheDir);
        var file = Path.Combine(_cacheDir, account.Id + ".png");
        // The cache counts as fresh for 24 hours from its last write: a file written 23 hours ago
        // is reused, while one written 25 hours ago is downloaded again.
        if (File.Exists(file) && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromDays(1))
            return await File.ReadAllBytesAsync(file);

        try
        {
            var bytes = await HttpService.Client.GetByteArrayAsync(account.SkinUrl);
            // Writing the new bytes resets the file's write time, which restarts the one-day
            // window.
            await File.WriteAllBytesAsync(file, bytes);
            return bytes;
        }
        catch
        {
            // When the download fails, a cached copy is returned even if it is older than a day,
            // so an offline user still sees their skin.
            return File.Exists(file) ? await File.ReadAllBytesAsync(file) : null;
        }
    }

    /// <summary>从皮肤图截取面部并放大为 64×64 PNG；图片格式无效时返回 null。</summary>
    private static byte[]? BuildFace(byte[] skinBytes)
    {
        try
        {
            using var input = new MemoryStream(skinBytes);
            using var skin = new System.Drawing.Bitmap(input);
            // Both 64×32 and 64×64 skins pass; a narrower or shorter image cannot hold both
            // cropped regions.
            if (skin.Width < 64 || skin.Height < 32) return null;

            using var face    = new System.Drawing.Bitmap(8, 8, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(face))
            {
                // Nearest-neighbour sampling with a half pixel offset copies skin pixels without
                // blurring or shifting them by half a pixel at the edges.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                // Copies the 8×8 square whose top-left corner is (8,8) into the face bitmap.
                g.DrawImage(skin, new System.Drawing.Rectangle(0, 0, 8, 8), new System.Drawing.Rectangle(8, 8, 8, 8), System.Drawing.GraphicsUnit.Pixel);
                using (var overlay = new System.Drawing.Bitmap(8, 8, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (var g2 = System.Drawing.Graphics.FromImage(overlay))
                    {
                        g2.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g2.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        // The overlay layer is the 8×8 square at (40,8), drawn into its own bitmap
                        // first.
                        g2.DrawImage(skin, new System.Drawing.Rectangle(0, 0, 8, 8), new System.Drawing.Rectangle(40, 8, 8, 8), System.Drawing.GraphicsUnit.Pixel);
                    }
                    // GDI+ blends by default, so transparent overlay pixels leave the base face
                    // visible and opaque ones cover it.
                    g.DrawImageUnscaled(overlay, 0, 0);
                }
            }

            using var result = new System.Drawing.Bitmap(64, 64, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(result))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                // Scales 8 to 64, so each skin pixel becomes an 8×8 block.
                g.DrawImage(face, new System.Drawing.Rectangle(0, 0, 64, 64));
            }
            using var output = new MemoryStream();
            result.Save(output, System.Drawing.Imaging.ImageFormat.Png);
            return output.ToArray();
        }
        catch
        {
            // Any decode or drawing error becomes null so LoadAvatarAsync uses the default face.
            return null;
        }
    }

    /// <summary>
    /// 像素风默认头像：按用户名哈希选定一套肤色与发色，
    /// 在 8×8 像素网格上描出正面脸孔，再放大成 64×64 PNG。
    /// </summary>
    private static byte[] BuildDefaultFace(string name)
    {
        // Lowercasing first gives names that differ only in case the same hash, and so the same
        // face.
        byte[] hash = System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes(name.ToLowerInvariant()));
        (System.Drawing.Color Skin, System.Drawing.Color Hair)[] styles =
        [
            (System.Drawing.Color.FromArgb(238, 205, 172), System.Drawing.Color.FromArgb(58, 40, 30)),
            (System.Drawing.Color.FromArgb(224, 177, 131), System.Drawing.Color.FromArgb(94, 54, 30)),
            (System.Drawing.Color.FromArgb(245, 214, 184), System.Drawing.Color.FromArgb(28, 24, 22)),
            (System.Drawing.Color.FromArgb(193, 143, 105), System.Drawing.Color.FromArgb(35, 28, 26)),
            (System.Drawing.Color.FromArgb(215, 169, 126), System.Drawing.Color.FromArgb(127, 84, 42))
        ];
        // The first hash byte picks one of five palettes, e.g. a byte of 12 gives 12 % 5 = 2, the
        // third pair; the second byte picks the iris colour modulo 3.
        var (skin, hair) = styles[hash[0] % styles.Length];
        var iris = new[]
        {
            System.Drawing.Color.FromArgb(58, 124, 170),
            System.Drawing.Color.FromArgb(74, 139, 78),
            System.Drawing.Color.FromArgb(92, 73, 51)
        }[hash[1] % 3];

        using var face = new System.Drawing.Bitmap(8, 8, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // The base fill comes first because later SetPixel calls overwrite it with hair and
        // features.
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                // Example: a red channel of 238 on an edge column becomes (int)(238 × 0.88) = 209.
                float shade = (x == 0 || x == 7) ? 0.88f : 1f; // 左右边缘略暗，给面部一点轮廓
                face.SetPixel(x, y, System.Drawing.Color.FromArgb(
                    (int)(skin.R * shade), (int)(skin.G * shade), (int)(skin.B * shade)));
            }
        }
        for (int x = 0; x < 8; x++)
        {
            face.SetPixel(x, 0, hair); // 发际线
            // Row 1 keeps hair in columns 0, 1, 6 and 7 and leaves skin in columns 2 to 5.
            if (x < 2 || x > 5) face.SetPixel(x, 1, hair); // 两侧鬓发
        }
        face.SetPixel(1, 1, hair);
        face.SetPixel(6, 1, hair);
        face.SetPixel(0, 2, hair);
        face.SetPixel(7, 2, hair);
        face.SetPixel(2, 3, System.Drawing.Color.White); // 左眼眼白
        face.SetPixel(5, 3, System.Drawing.Color.White);
        face.SetPixel(2, 4, iris); // 虹膜
        face.SetPixel(5, 4, iris);
        face.SetPixel(3, 4, System.Drawing.Color.FromArgb(37, 31, 28)); // 瞳孔
        face.SetPixel(4, 4, System.Drawing.Color.FromArgb(37, 31, 28));
        // The nose uses the palette's skin tone at 80 %, e.g. 238 becomes 190, so it follows
        // whichever palette was chosen.
        face.SetPixel(4, 5, System.Drawing.Color.FromArgb(
            (int)(skin.R * 0.8), (int)(skin.G * 0.8), (int)(skin.B * 0.8))); // 鼻
        face.SetPixel(3, 6, System.Drawing.Color.FromArgb(130, 76, 66)); // 嘴
        face.SetPixel(4, 6, System.Drawing.Color.FromArgb(130, 76, 66));

        using var result = new System.Drawing.Bitmap(64, 64, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(result))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.DrawImage(face, new System.Drawing.Rectangle(0, 0, 64, 64));
        }
        using var output = new MemoryStream();
        result.Save(output, System.Drawing.Imaging.ImageFormat.Png);
        return output.ToArray();
    }

    /// <summary>
    /// Wraps PNG bytes in a WinUI BitmapImage by way of an in-memory WinRT stream.
    /// </summary>
    private static async Task<ImageSource> CreateBitmapImageAsync(byte[] png)
    {
        var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        using (var writer = new Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(png);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching keeps the stream open when the writer is disposed at the end of the using
            // block.
#if !HAS_UNO // Uno has no DetachStream, and its writer leaves the stream open.
            writer.DetachStream();
#endif
        }
        // Rewinds so SetSourceAsync reads the image from its first byte.
        stream.Seek(0);
        // The decode size matches the 64×64 PNGs that both builders produce.
        var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage
        {
            DecodePixelWidth = 64,
            DecodePixelHeight = 64
        };
        await image.SetSourceAsync(stream);
        return image;
    }
}
