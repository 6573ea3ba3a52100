/*
 * Pairs a ballot purchase package with an optional subscription plan.
 */
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Models;

namespace ZenveVan.Desktop.Services;

public sealed record PurchaseSelection(BallotPurchasePackage Package, SubscriptionPlanDto? Plan);
