/*
 * Turns AcoesDLL values into action strings. ToAction lowercases the enum name, and ToInitDll uses
 * fixed names for two members and ToAction for every other member.
 */
using System;

public static class AcoesDLLExtensions
    {
        public static string ToAction(this Evvinor.Unidanfe.Enumerations.AcoesDLL acoes) => acoes.ToString().ToLower();

        public static string ToInitDll(this Evvinor.Unidanfe.Enumerations.AcoesDLL acoes)
        {
            var action = string.Empty;

            switch (acoes)
            {
                // Plain lowercasing would give "infocontasemail" and "contaemail", so these two
                // members are given their exact-case names here.
                case Evvinor.Unidanfe.Enumerations.AcoesDLL.InfoContasEmail:
                    action = "info";
                    break;

                case Evvinor.Unidanfe.Enumerations.AcoesDLL.ContaEmail:
                    action = "contaEmail";
                    break;

                default:
                    action = acoes.ToAction();
                    break;
            }

            return action;
        }
    }
