namespace Evvinor.Business.DFe.Servicos;

// Códigos do layout NF-e/NFC-e 4.00: o valor de cada membro é o código gravado no XML.

public enum TipoAmbiente { Producao = 1, Homologacao = 2 }

public enum TipoDFe { NFe, NFCe }

/// <summary>Unidades federativas pela sigla, com o código IBGE como valor.</summary>
public enum UFBrasil
{
    RO = 11, AC = 12, AM = 13, RR = 14, PA = 15, AP = 16, TO = 17,
    MA = 21, PI = 22, CE = 23, RN = 24, PB = 25, PE = 26, AL = 27, SE = 28, BA = 29,
    MG = 31, ES = 32, RJ = 33, SP = 35,
    PR = 41, SC = 42, RS = 43,
    MS = 50, MT = 51, GO = 52, DF = 53
}

public enum TipoEmissao { Normal = 1 }

public enum ModeloDFe { NFe = 55, NFCe = 65 }

public enum TipoOperacao { Saida = 1 }

public enum DestinoOperacao { OperacaoInterna = 1 }

public enum FormatoImpressaoDANFE { NormalRetrato = 1, NFCe = 4 }

public enum FinalidadeNFe { Normal = 1 }

public enum SimNao { Sim = 1 }

public enum IndicadorPresenca { OperacaoPresencial = 1 }

public enum ProcessoEmissao { AplicativoContribuinte = 0 }

public enum CRT { SimplesNacional = 1, SimplesNacionalExcessoSublimite = 2, RegimeNormal = 3, SimplesNacionalMEI = 4 }

public enum IndicadorIEDestinatario { ContribuinteICMS = 1, ContribuinteIsento = 2, NaoContribuinte = 9 }

public enum OrigemMercadoria { }

public enum ModalidadeBaseCalculoICMS { }

public enum ModalidadeBaseCalculoICMSST { }

public enum ModalidadeFrete { SemOcorrenciaTransporte = 9 }

/// <summary>Meios de pagamento (tPag): todo código válido é um membro, pois os chamadores testam <c>Enum.IsDefined</c>.</summary>
public enum MeioPagamento
{
    Dinheiro = 1, Cheque = 2, CartaoCredito = 3, CartaoDebito = 4, CreditoLoja = 5,
    ValeAlimentacao = 10, ValeRefeicao = 11, ValePresente = 12, ValeCombustivel = 13,
    BoletoBancario = 15, DepositoBancario = 16, PagamentoInstantaneo = 17, TransferenciaBancaria = 18,
    ProgramaFidelidade = 19, PagamentoInstantaneoEstatico = 20, CreditoEmLoja = 21, PagamentoEletronicoNaoInformado = 22,
    SemPagamento = 90, Outros = 99
}

public enum IndicadorPagamento { PagamentoVista = 0 }

public enum TipoIntegracaoPagamento { PagamentoNaoIntegrado = 2 }

public enum TipoEventoNFe { Cancelamento = 110111 }
