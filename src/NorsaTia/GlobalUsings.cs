global using MediatR;
global using Microsoft.Extensions.Localization;
global using TableAttribute = Dapper.Smoothie.TableAttribute;
global using KeyAttribute = Dapper.Smoothie.KeyAttribute;
global using ExplicitKeyAttribute = Dapper.Smoothie.ExplicitKeyAttribute;
global using WriteAttribute = Dapper.Smoothie.WriteAttribute;
global using ComputedAttribute = Dapper.Smoothie.ComputedAttribute;
