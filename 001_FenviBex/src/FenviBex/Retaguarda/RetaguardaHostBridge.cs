namespace FenviBex;

/// <summary>Estado da janela-auxiliar da Retaguarda.</summary>
public readonly record struct RetaguardaHostState(bool Enabled, bool Visible, double X, double Y, double Width, double Height);
