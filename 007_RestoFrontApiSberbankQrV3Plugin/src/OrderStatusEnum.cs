// The record states (NEW, PAID, CANCELED) are 008's enum, stored as the same numbers.
global using OrderStatusEnum = Resto.Front.Api.TinkoffSBPPlugin.OrderStatusEnum;
