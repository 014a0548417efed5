/*
 * Shows or hides a payment QR code on whichever customer display settings select, and converts
 * order items into the CardItem list that the loyalty calculation sends. A qr_display_type of 1
 * routes to the serial Display, 2 renders a GIF QR image and posts it through CustomerQr, and any
 * other value does nothing. GetOrderItems walks the order's root items, skipping deleted ones. It
 * emits one entry per product or compound component, and one per common modifier of a compound.
 */
using QRCoder;
using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.TallaRel.Properties;
using Brarovo.Front.Api.TallaRel.Clients;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    public static class Helper
    {
        /// <summary>
        /// Show qr
        /// </summary>
        public static void Show(string qr, decimal sum)
        {
            // Type 1 sends the raw QR string and lets the device draw it; the sum is not used on
            // this path.
            if (Settings.Default.qr_display_type == 1)
            {
                Display.Instance.SendQr(qr);
            }

            if (Settings.Default.qr_display_type == 2)
            {
                // Uses ECC level Q and 20 pixels per module. The bitmap is saved as GIF to match
                // the data URI prefix that CustomerQr adds.
                using var qrGenerator = new QRCodeGenerator();
                using var qrCodeData = qrGenerator.CreateQrCode(qr, QRCodeGenerator.ECCLevel.Q);
                using var qrCode = new QRCode(qrCodeData);
                using var qrCodeImage = qrCode.GetGraphic(20);

                MemoryStream stream = new MemoryStream();
                qrCodeImage.Save(stream, System.Drawing.Imaging.ImageFormat.Gif);
                var imagebytes = stream.ToArray();

                // The configured before_qr_text is sent as the text, not the QR string; the QR
                // content reaches the service only inside the image.
                CustomerQr.Show(Settings.Default.before_qr_text, sum, imagebytes);
            }
        }
        /// <summary>
        /// Hide qr
        /// </summary>
        public static void Hide()
        {
            if (Settings.Default.qr_display_type == 1)
            {
                // The serial path is wrapped because Display.Instance opens the port on first
                // access and can throw there; CustomerQr.Hide catches its own errors.
                try
                {
                    Display.Instance.Clear();
                }
                catch(Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }
                
            }
            
            if (Settings.Default.qr_display_type == 2)
            {
                CustomerQr.Hide();
            }
        }

        public 
        static List<CardItem> GetOrderItems(IReadOnlyList<IOrderRootItem> items, IPointOfSale pos = null)
        {
            var result = new List<CardItem>();
            
            foreach (var i in items)
            {
                // Deleted items are skipped entirely, so they add nothing to the calculation.
                if (!i.Deleted)
                {
                    if (i is IOrderProductItem)
                    {
                        var item = (i as IOrderProductItem);
                        // modifiers is null rather than an empty list when there are none, so the
                        // null-ignoring serializer in IikoCardApi.POST leaves the field out.
                        result.Add(
                            new CardItem
                            {
                                productId = item.Product.Id,
                                price = item.Price,
                                type = "Product",
                                amount = item.Amount,
                                id = item.Id,
                                modifiers = item.AssignedModifiers.Count == 0 ? null : item.AssignedModifiers.Select(x => new CardModifier
                                {
                                    productId = x.Product.Id,
                                    amount = x.Amount,
                                    productGroupId = x.ProductGroup?.Id,
                                    price = x.Price,
                                    id = x.Id
                                }).ToList()
                            });
                    }
                    else if (i is IOrderCompoundItem)
                    {
                        var item = (i as IOrderCompoundItem);
                        // Each component of a compound item becomes its own "Compound" entry, with
                        // the compound's amount and the component's own price and id. For example,
                        // a compound with both components and two common modifiers yields four
                        // entries.
                        if (item.PrimaryComponent != null)
                        {
                            result.Add(
                            new CardItem
                            {
                                productId = item.PrimaryComponent.Product.Id,
                                price = item.PrimaryComponent.Price,
                                type = "Compound",
                                amount = item.Amount,
                                id = item.PrimaryComponent.Id,
                                modifiers = item.PrimaryComponent.Modifiers.Count == 0 ? null : item.PrimaryComponent.Modifiers.Select(x => new CardModifier
                                {
                                    productId = x.Product.Id,
                                    amount = x.Amount,
                                    productGroupId = x.ProductGroup?.Id,
                                    price = x.Price,
                                    id = x.Id
                                }).ToList()
                            });
                        }
                        if (item.SecondaryComponent != null)
                        {
                            result.Add(
                            new CardItem
                            {
                                productId = item.SecondaryComponent.Product.Id,
                                price = item.SecondaryComponent.Price,
                                type = "Compound",
                                amount = item.Amount,
                                id = item.SecondaryComponent.Id,
                                modifiers = item.SecondaryComponent.Modifiers.Count == 0 ? null : item.SecondaryComponent.Modifiers.Select(x => new CardModifier
                                {
                                    productId = x.Product.Id,
                                    amount = x.Amount,
                                    productGroupId = x.ProductGroup?.Id,
                                    price = x.Price,
                                    id = x.Id
                                }).ToList()
                            });
                        }
                        // Common modifiers become separate "Compound" entries with their own
                        // amount and no nested modifiers, rather than being attached to a
                        // component.
                        foreach (var com in item.CommonModifiers)
                        {
                            result.Add(
                            new CardItem
                            {
                                productId = com.Product.Id,
                                price = com.Price,
                                type = "Compound",
                                amount = com.Amount,
                                id = com.Id
                            });
                        }
                    }
                    else
                    {
                        // Item types other than product and compound are logged with their id and
                        // runtime type, and left out of the result.
                        PluginContext.Log.Info(i.Id.ToString() + " " + i.GetType().FullName.ToString());
                    }
                }
            }
            return result;
        }
    }
}
