namespace WelraFen.App;

/// <summary>Tela da janela principal: recarrega os dados ao ser mostrada.</summary>
public interface ITela
{
    void Atualizar();
}

/// <summary>Tela que sabe levar a seleção até um ticker (vindo de Pendências).</summary>
public interface ITelaFocavel
{
    void Focar(string chave);
}
