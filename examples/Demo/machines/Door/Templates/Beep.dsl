<root> : Kernel/Dsl
Match : Beep
  Type : Lamp
Replace
  Send : %Value%
    Lamp.Beep : 1
      %Nodes%
