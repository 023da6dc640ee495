# Substituto (stand-in) do instalador da nova versão do EvraTec, servido pelo stand-in do endpoint de update.
# Não instala nada: só diz que correu.
echo "Instalador do EvraTec 1.1.0 (substituto) executado."
