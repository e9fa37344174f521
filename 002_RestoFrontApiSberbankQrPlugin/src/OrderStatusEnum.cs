// The record states (NEW, PAID, CANCELED) are 008's enum, as in 007.
global using OrderStatusEnum = Resto.Front.Api.TinkoffSBPPlugin.OrderStatusEnum;
