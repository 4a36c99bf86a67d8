/*
 * Copies the images and OLE objects that cloned OpenXML elements point to from a source document's
 * main part into a target main part, then rewrites each reference to point at the copy.
 * MigrateMedia walks three kinds of reference: DrawingML Blip embeds, VML ImageData and VML
 * OleObject ids. It hands each old relationship id to CopyImagePart or CopyEmbeddedObjectPart.
 * Both helpers share one dictionary per call, keyed by old id, so a part referenced several times
 * is copied once and every reference gets the same new id. Object parts go through
 * CopyPartRecursive, which copies the part's bytes and then its child parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Vml;
using DocumentFormat.OpenXml.Vml.Office;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Common
{
    /// <summary>将题目图片与 VML 公式 OLE 从源模板文档迁移到结果文档。</summary>
    internal static class DocxMediaMigrator
    {
        /// <summary>
        /// 遍历克隆元素中的 Blip、ImageData、OleObject，复制媒体部件并重写 r:id。
        /// 调用方须在克隆元素已挂接到 <paramref name="targetMainPart"/> 之后立即调用。
        /// </summary>
        public static void MigrateMedia(
            IReadOnlyList<OpenXmlElement> clonedElements,
            MainDocumentPart sourceMainPart,
            MainDocumentPart targetMainPart,
            ILogger logger)
        {
            ArgumentNullException.ThrowIfNull(clonedElements);
            ArgumentNullException.ThrowIfNull(sourceMainPart);
            ArgumentNullException.ThrowIfNull(targetMainPart);
            ArgumentNullException.ThrowIfNull(logger);

            // Created fresh on each call, so a second call with the same source copies the parts
            // again. Ordinal comparison matches relationship ids exactly. Image and object ids
            // share this one map, which works because ids are unique within the source main part.
            Dictionary<string, OpenXmlPart> ridToTargetPart = new(StringComparer.Ordinal);

            foreach (OpenXmlElement cloned in clonedElements)
            {
                foreach (Blip blip in cloned.Descendants<Blip>())
                {
                    string? oldRid = blip.Embed?.Value;
                    // A missing or empty embed id leaves the Blip untouched.
                    if (string.IsNullOrEmpty(oldRid)) continue;

                    OpenXmlPart? newPart = CopyImagePart(oldRid, sourceMainPart, targetMainPart, ridToTargetPart, logger);
                    // When the copy fails, the attribute is cleared rather than left holding a
                    // source id that means nothing in the target package.
                    if (newPart != null)
                        blip.Embed = targetMainPart.GetIdOfPart(newPart);
                    else
                        blip.Embed = null;
                }

                // VML image references take the same image-copy path and cache as Blip embeds.
                foreach (ImageData vmlImage in cloned.Descendants<ImageData>())
                {
                    string? oldRid = vmlImage.RelationshipId?.Value;
                    if (string.IsNullOrEmpty(oldRid)) continue;

                    OpenXmlPart? newPart = CopyImagePart(oldRid, sourceMainPart, targetMainPart, ridToTargetPart, logger);
                    if (newPart != null)
                        vmlImage.RelationshipId = targetMainPart.GetIdOfPart(newPart);
                    else
                        vmlImage.RelationshipId = null;
                }

                // OLE ids go through the embedded-object path, which also copies the object's
                // child parts.
                foreach (OleObject ole in cloned.Descendants<OleObject>())
                {
                    string? oldRid = ole.Id?.Value;
                    if (string.IsNullOrEmpty(oldRid)) continue;

                    OpenXmlPart? newPart = CopyEmbeddedObjectPart(oldRid, sourceMainPart, targetMainPart, ridToTargetPart, logger);
                    if (newPart != null)
                        ole.Id = targetMainPart.GetIdOfPart(newPart);
                    else
                        ole.Id = null;
                }
            }
        }

        private static OpenXmlPart? CopyImagePart(
            string rid,
            MainDocumentPart sourceMainPart,
            MainDocumentPart targetMainPart,
            Dictionary<string, OpenXmlPart> cache,
            ILogger logger)
        {
            // Only successful copies are cached, so an invalid id is looked up and logged again
            // each time it appears.
            if (cache.TryGetValue(rid, out OpenXmlPart? cached))
                return cached;

            // Fails both when the id is absent and when it resolves to a part that is not an
            // ImagePart.
            if (!sourceMainPart.TryGetPartById(rid, out OpenXmlPart? sourcePart) || sourcePart is not ImagePart sourceImage)
            {
                logger.LogWarning("图片部件引用无效，已跳过：rId={Rid}", rid);
                return null;
            }

            // AddImagePart creates the relationship from the target main part, and GetIdOfPart
            // later reads that new id.
            ImagePart targetImage = targetMainPart.AddImagePart(sourceImage.ContentType);
            CopyStream(sourceImage, targetImage);
            cache[rid] = targetImage;
            return targetImage;
        }

        private static OpenXmlPart? CopyEmbeddedObjectPart(
            string rid,
            MainDocumentPart sourceMainPart,
            MainDocumentPart targetMainPart,
            Dictionary<string, OpenXmlPart> cache,
            ILogger logger)
        {
            if (cache.TryGetValue(rid, out OpenXmlPart? cached))
                return cached;

            if (!sourceMainPart.TryGetPartById(rid, out OpenXmlPart? sourcePart) || sourcePart is not EmbeddedObjectPart sourceObject)
            {
                logger.LogWarning("OLE 公式部件引用无效，已跳过：rId={Rid}", rid);
                return null;
            }

            // The top-level part is an EmbeddedObjectPart, which CreatePart supports, so this call
            // does not hit the NotSupportedException path itself.
            OpenXmlPart targetObject = CopyPartRecursive(sourceObject, targetMainPart, logger);
            cache[rid] = targetObject;
            return targetObject;
        }

        /// <summary>
        /// Creates a part of the same concrete type under the container, copies its bytes, then
        /// recurses into each child part. Example: an object part with one image child gives a new
        /// object part under the main part, with a new image part under that object part.
        /// </summary>
        private static OpenXmlPart CopyPartRecursive(OpenXmlPart sourcePart, OpenXmlPartContainer targetContainer, ILogger logger)
        {
            OpenXmlPart targetPart = CreatePart(targetContainer, sourcePart.ContentType, sourcePart.GetType());
            CopyStream(sourcePart, targetPart);

            foreach (IdPartPair pair in sourcePart.Parts)
            {
                OpenXmlPart nestedSource = pair.OpenXmlPart;
                try
                {
                    CopyPartRecursive(nestedSource, targetPart, logger);
                }
                catch (NotSupportedException ex)
                {
                    logger.LogWarning(ex, "跳过不支持的嵌套媒体部件：{PartType}", nestedSource.GetType().FullName);
                }
            }

            return targetPart;
        }

        /// <summary>
        /// Matches the exact runtime type, so only ImagePart, EmbeddedObjectPart and
        /// EmbeddedPackagePart can be created; any other type throws.
        /// </summary>
        private static OpenXmlPart CreatePart(OpenXmlPartContainer container, string contentType, Type partType)
        {
            if (partType == typeof(ImagePart))
                return container.AddNewPart<ImagePart>(contentType);

            if (partType == typeof(EmbeddedObjectPart))
                return container.AddNewPart<EmbeddedObjectPart>(contentType);

            if (partType == typeof(EmbeddedPackagePart))
                return container.AddNewPart<EmbeddedPackagePart>(contentType);

            throw new NotSupportedException("不支持的媒体部件类型：" + partType.FullName);
        }

        private static void CopyStream(OpenXmlPart sourcePart, OpenXmlPart targetPart)
        {
            using Stream sourceStream = sourcePart.GetStream();
            using MemoryStream memoryStream = new();
            // The source stream is buffered fully in memory before it is written to the target.
            sourceStream.CopyTo(memoryStream);
            // Rewinds after CopyTo; left at the end, the stream would give FeedData nothing to
            // read.
            memoryStream.Position = 0;
            targetPart.FeedData(memoryStream);
        }
    }
}
