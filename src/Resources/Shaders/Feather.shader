// Placeholder: the game's own Feather shader is not in the repository. This file declares
// the name that FeatherHealthBar looks up and the properties set by FeatherHealthBar,
// with a plain pass.
Shader "Selvovio/Feather"
{
    Properties
    {
        _Color ("Color", Color) = (1,1,1,1)
        _Emit ("Emission", Color) = (0,0,0,1)
    }
    SubShader
    {
        Tags { "RenderType"="Opaque" }
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #pragma multi_compile_instancing
            #include "UnityCG.cginc"
            sampler2D _MainTex;
            float4 _MainTex_ST;
            fixed4 _Color;
            fixed4 _Emit;
            struct v2f { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; fixed4 color : COLOR; };
            v2f vert(appdata_full v)
            {
                v2f o;
                o.pos = UnityObjectToClipPos(v.vertex);
                o.uv = TRANSFORM_TEX(v.texcoord, _MainTex);
                o.color = v.color;
                return o;
            }
            fixed4 frag(v2f i) : SV_Target
            {
                return fixed4(_Color.rgb + _Emit.rgb, _Color.a);
            }
            ENDCG
        }
    }
}
